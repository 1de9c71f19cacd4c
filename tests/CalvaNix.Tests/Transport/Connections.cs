using CalvaNix.Core.Model;
using CalvaNix.Core.Secrets;
using CalvaNix.Transport;
using CalvaNix.Transport.Ftp;
using CalvaNix.Transport.HostKeys;
using CalvaNix.Transport.Sessions;
using CalvaNix.Transport.Sftp;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Transport;

/// <summary>The connection factory as the App builds it: a pool, both session factories, secrets in memory, known hosts in a temp folder.</summary>
internal sealed class Connections : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("calvanix-known-").FullName;

    public Connections()
    {
        HostKeys = new HostKeyStore(KnownHostsPath);
        Factory = new ConnectionFactory(Pool,
            new SshSessionFactory(Secrets, HostKeys, NullLogger<SshSessionFactory>.Instance),
            new FtpSessionFactory(Secrets, HostKeys, NullLogger<FtpSessionFactory>.Instance));
    }

    public string KnownHostsPath => Path.Combine(_folder, "known_hosts.json");
    public InMemorySecretStore Secrets { get; } = new();
    public HostKeyStore HostKeys { get; }
    public ConnectionPool Pool { get; } = new();
    public ConnectionFactory Factory { get; }

    /// <summary>Saves the profile's password, as the connection editor does.</summary>
    public ConnectionProfile WithPassword(ConnectionProfile profile, string password)
    {
        Secrets.Set(profile.PasswordRef, password);
        return profile;
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);
}

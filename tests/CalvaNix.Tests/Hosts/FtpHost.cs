using CalvaNix.Core.Model;

namespace CalvaNix.Tests.Hosts;

/// <summary>
/// ProFTPD on loopback with MLST and explicit TLS (self-signed certificate, TLS optional, so
/// one host serves FTP and FTPS). <see cref="UserName"/> logs in with <see cref="Password"/> and
/// is jailed in <see cref="RootFolder"/>, which it owns. Passive data ports are ephemeral ports on 127.0.0.1.
/// </summary>
public sealed class FtpHost : LoopbackHost
{
    public string UserName => TestUser.Name;
    public string Password => TestUser.Password;
    /// <summary>The local folder the FTP login sees as "/"; owned by <see cref="UserName"/>, so files a test puts there as root can be read and deleted over FTP, not overwritten.</summary>
    public string RootFolder => Path.Combine(Folder, "root");

    public override async Task InitializeAsync()
    {
        await TestUser.EnsureAsync();
        Directory.CreateDirectory(RootFolder);
        await ServerProcess.RunAsync("chown", [$"{UserName}:", RootFolder]);
        await ServerProcess.RunAsync("openssl", ["req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2",
            "-subj", "/CN=127.0.0.1", "-keyout", $"{Folder}/key.pem", "-out", $"{Folder}/cert.pem"]);
        var config = Path.Combine(Folder, "proftpd.conf");
        File.WriteAllText(config, $"""
            ServerType standalone
            ServerName "calvanix-test"
            DefaultAddress 127.0.0.1
            SocketBindTight on
            UseIPv6 off
            Port {Port}
            User nobody
            Group nogroup
            PidFile {Folder}/proftpd.pid
            ScoreboardFile {Folder}/proftpd.scoreboard
            DelayTable none
            WtmpLog off
            UseReverseDNS off
            AuthOrder mod_auth_unix.c
            RequireValidShell off
            DefaultRoot {RootFolder}
            Umask 022
            AllowOverwrite on
            AllowStoreRestart on
            ModulePath /usr/lib/proftpd
            LoadModule mod_tls.c
            TLSEngine on
            TLSProtocol TLSv1.2 TLSv1.3
            TLSRSACertificateFile {Folder}/cert.pem
            TLSRSACertificateKeyFile {Folder}/key.pem
            TLSRequired off
            TLSVerifyClient off
            TLSOptions NoSessionReuseRequired
            """);
        Server = await ServerProcess.StartAsync(Port, "/usr/sbin/proftpd", ["--nodaemon", "-c", config]);
    }

    /// <summary>A profile for this host: plain FTP, or explicit FTPS with <paramref name="tls"/>.</summary>
    public ConnectionProfile Profile(bool tls = true, string name = "ftp-test") => new()
    {
        Name = name, Kind = tls ? ConnectionKind.Ftps : ConnectionKind.Ftp, FtpsMode = FtpsMode.Explicit,
        Host = Host, Port = Port, Username = UserName, Auth = AuthMethod.Password,
    };
}

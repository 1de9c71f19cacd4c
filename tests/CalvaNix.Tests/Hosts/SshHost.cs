using System.Security.Cryptography;
using CalvaNix.Core.Model;

namespace CalvaNix.Tests.Hosts;

/// <summary>
/// OpenSSH sshd on loopback with SFTP and TCP forwarding. The current user (root on CI) logs in
/// with the generated key at <see cref="PrivateKeyPath"/>; <see cref="PasswordUser"/> logs in with
/// <see cref="Password"/>. The key is authorized for every user, the password user included.
/// </summary>
public sealed class SshHost : LoopbackHost
{
    private string Config => Path.Combine(Folder, "sshd_config");
    private string HostKey => Path.Combine(Folder, "host_ed25519");

    public string UserName => Environment.UserName;
    public string PrivateKeyPath => Path.Combine(Folder, "client_ed25519");
    public string PasswordUser => TestUser.Name;
    public string Password => TestUser.Password;
    /// <summary>The host key's SHA256 as SSH.NET's FingerPrintSHA256 gives it: base64, no padding, no "SHA256:".</summary>
    public string HostKeyFingerprintSha256 { get; private set; } = "";
    /// <summary>Variables every session gets (sshd SetEnv, "NAME=value ..."), e.g. where the database servers listen; set before InitializeAsync.</summary>
    public string? SessionEnvironment { get; set; }

    public override async Task InitializeAsync()
    {
        await TestUser.EnsureAsync();
        Directory.CreateDirectory("/run/sshd");
        await ServerProcess.RunAsync("ssh-keygen", ["-q", "-t", "ed25519", "-N", "", "-f", PrivateKeyPath]);
        File.Copy(PrivateKeyPath + ".pub", Path.Combine(Folder, "authorized_keys"));
        File.WriteAllText(Config, $"""
            ListenAddress 127.0.0.1:{Port}
            HostKey {HostKey}
            PidFile none
            AuthorizedKeysFile {Folder}/authorized_keys
            PermitRootLogin prohibit-password
            PasswordAuthentication yes
            KbdInteractiveAuthentication no
            UsePAM no
            StrictModes no
            AllowTcpForwarding yes
            MaxStartups 100
            MaxSessions 100
            Subsystem sftp internal-sftp
            {(SessionEnvironment is null ? "" : "SetEnv " + SessionEnvironment)}
            """);
        await StartAsync();
    }

    /// <summary>Restarts sshd on the same port with a fresh host key, as a reinstalled or spoofed server would present.</summary>
    public async Task RestartWithNewHostKeyAsync()
    {
        await Server!.DisposeAsync();
        Server = null;
        File.Delete(HostKey);
        File.Delete(HostKey + ".pub");
        await StartAsync();
    }

    /// <summary>A profile for this host: key login as <see cref="UserName"/>, or password login as <see cref="PasswordUser"/> (the password goes to the credential store under PasswordRef).</summary>
    public ConnectionProfile Profile(AuthMethod auth = AuthMethod.PrivateKey, string name = "ssh-test") => new()
    {
        Name = name, Kind = ConnectionKind.Sftp, Host = Host, Port = Port, Auth = auth,
        Username = auth == AuthMethod.PrivateKey ? UserName : PasswordUser,
        PrivateKeyPath = auth == AuthMethod.PrivateKey ? PrivateKeyPath : null,
    };

    private async Task StartAsync()
    {
        await ServerProcess.RunAsync("ssh-keygen", ["-q", "-t", "ed25519", "-N", "", "-f", HostKey]);
        var blob = Convert.FromBase64String(File.ReadAllText(HostKey + ".pub").Split(' ')[1]);
        HostKeyFingerprintSha256 = Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');
        Server = await ServerProcess.StartAsync(Port, "/usr/sbin/sshd", ["-D", "-e", "-f", Config]);
    }
}

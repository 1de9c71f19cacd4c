/*
 * Exercises the SSH transport against one SshHost fixture shared by the whole class, while each
 * test builds its own Connections and opens sessions through its Factory. The tests cover SFTP
 * browsing with key and password logins, exec streams and exit codes, host-key pinning, and logins
 * from profiles imported from ssh_config.
 */
using System.Text;
using CalvaNix.Core.Model;
using CalvaNix.Core.SshConfig;
using CalvaNix.Tests.Hosts;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.HostKeys;

namespace CalvaNix.Tests.Transport;

public sealed class SshTests(SshHost host) : IClassFixture<SshHost>
{
    [Theory]
    [InlineData(AuthMethod.PrivateKey)]
    [InlineData(AuthMethod.Password)]
    public async Task Browses_and_changes_files_over_sftp(AuthMethod auth)
    {
        using var connections = new Connections();
        // WithPassword pairs the profile with the fixture's password so the same job runs for both
        // auth methods.
        var profile = connections.WithPassword(host.Profile(auth), host.Password);
        await using var fs = await connections.Factory.OpenFileSystemAsync(profile);
        await FileSystemJob.RunAsync(fs, await fs.GetInitialDirectoryAsync());
    }

    [Fact]
    public async Task Runs_a_command_with_its_streams()
    {
        using var connections = new Connections();
        await using var exec = await connections.Factory.OpenExecAsync(host.Profile());
        using var output = new MemoryStream();
        // cat copies the stdin bytes "in\n" to output, echo writes "oops\n" to stderr, and exit 3
        // sets the code, so one tuple assertion checks all three.
        var result = await exec!.RunAsync("cat; echo oops >&2; exit 3", new MemoryStream("in\n"u8.ToArray()), output);
        Assert.Equal((3, "in\n", "oops\n"), (result.ExitCode, Encoding.UTF8.GetString(output.ToArray()), result.StandardError));
    }

    [Fact]
    public async Task First_connect_pins_the_host_key_and_a_changed_key_is_refused()
    {
        using var connections = new Connections();
        // A single open-and-dispose is enough for the first connect to pin the server's key.
        await (await connections.Factory.OpenFileSystemAsync(host.Profile())).DisposeAsync();
        var pinned = host.HostKeyFingerprintSha256;
        Assert.Equal(pinned, Assert.Single(connections.HostKeys.Find(host.Host, host.Port)).FingerprintSha256);

        await host.RestartWithNewHostKeyAsync();
        // The restarted server presents a different key, so the same profile is refused with both
        // fingerprints attached.
        var changed = await Assert.ThrowsAsync<HostKeyChangedException>(() => connections.Factory.OpenFileSystemAsync(host.Profile()));
        Assert.Equal((pinned, host.HostKeyFingerprintSha256), (changed.ExpectedFingerprint, changed.ActualFingerprint));
        // Nothing re-pinned (known_hosts.json read afresh), and the refused connect gave its pool slot back.
        Assert.Equal(pinned, Assert.Single(new HostKeyStore(connections.KnownHostsPath).Find(host.Host, host.Port)).FingerprintSha256);
        Assert.Equal(0, connections.Pool.ActiveCount(host.Host, host.Port));
    }

    /// <summary>A profile imported from ssh_config logs in with its IdentityFile; an encrypted key takes the saved passphrase.</summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("key-pass", "key-pass")]
    [InlineData("key-pass", null)]
    [InlineData("key-pass", "wrong")]
    public async Task Profile_imported_from_ssh_config_logs_in_with_its_key(string? keyPassphrase, string? saved)
    {
        using var connections = new Connections();
        var folder = Directory.CreateTempSubdirectory("calvanix-sshconfig-").FullName;
        try
        {
            var key = Path.Combine(folder, "id_site");
            // Works on a copy so that re-encrypting it leaves the fixture's key untouched.
            File.Copy(host.PrivateKeyPath, key);
            if (keyPassphrase is not null)
                await ServerProcess.RunAsync("ssh-keygen", ["-q", "-p", "-P", "", "-N", keyPassphrase, "-f", key]);
            File.WriteAllText(Path.Combine(folder, "config"), $"""
                Host site
                  HostName {host.Host}
                  Port {host.Port}
                  User {host.UserName}
                  IdentityFile {key}
                """);
            var profile = Assert.Single(SshConfigImporter.ImportFile(Path.Combine(folder, "config")).Profiles);
            if (saved is not null)
                connections.Secrets.Set(profile.KeyPassphraseRef, saved);

            // The open is started once so the failure branch awaits that same task; (null, null)
            // and ("key-pass", "key-pass") succeed, while a missing or wrong saved passphrase
            // fails authentication.
            var open = connections.Factory.OpenFileSystemAsync(profile);
            if (saved == keyPassphrase)
                await (await open).DisposeAsync();
            else
                await Assert.ThrowsAsync<AuthenticationFailedException>(() => open);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}

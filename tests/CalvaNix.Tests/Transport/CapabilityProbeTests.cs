/*
 * Runs CapabilityProbe against the loopback SSH and FTP hosts. It first creates a
 * domains/<site>/public_html folder under the login home. The report must show sftp and exec only
 * over SSH, and it must list that folder as a detected shortcut. The finally block removes the
 * site folder, then removes domains only if it is empty.
 */
using CalvaNix.Core.Model;
using CalvaNix.Tests.Hosts;
using CalvaNix.Transport;
using CalvaNix.Transport.Probe;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Transport;

public sealed class CapabilityProbeTests(SshHost ssh, FtpHost ftp) : IClassFixture<SshHost>, IClassFixture<FtpHost>
{
    /// <summary>Over SSH the probe script finds the tools; over FTP only the file system answers. Both find ~/domains sites.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Finds_tools_and_domains_shortcuts(bool overSsh)
    {
        using var connections = new Connections();
        var profile = connections.WithPassword(overSsh ? ssh.Profile(AuthMethod.Password) : ftp.Profile(), TestUser.Password);
        await using var fs = await connections.Factory.OpenFileSystemAsync(profile);
        await using var exec = await connections.Factory.OpenExecAsync(profile);
        var home = await fs.GetInitialDirectoryAsync();
        var domains = home.TrimEnd('/') + "/domains";
        // A fresh name per run keeps runs from finding each other's site folders.
        var site = $"site-{Guid.NewGuid():N}.test";
        await FileSystemOperations.EnsureRemoteDirectoryAsync(fs, $"{domains}/{site}/public_html", new HashSet<string>(), default);
        try
        {
            var report = await new CapabilityProbe(NullLogger<CapabilityProbe>.Instance).ProbeAsync(fs, exec, default);

            // The probe's home must equal the file system's initial directory, and the domains
            // layout is expected over both transports.
            Assert.Equal((overSsh, overSsh, home, true), (report.Capabilities.Sftp, report.Capabilities.Exec,
                report.Capabilities.HomeDirectory, report.Capabilities.HasDomainsLayout));
            // Tar streaming with bash is expected only over SSH; FTP has no exec channel.
            Assert.Equal(overSsh, report.Capabilities.CanStreamTar && report.Capabilities.Has("bash"));
            Assert.Contains(new RemoteShortcut(site, $"{domains}/{site}/public_html", ShortcutSource.Detected), report.Shortcuts);
        }
        finally
        {
            await FileSystemOperations.DeleteRecursiveAsync(fs, (await fs.StatAsync($"{domains}/{site}"))!, null, default);
            // Removing domains only when empty keeps any domains folder that existed before the
            // test.
            if ((await fs.ListAsync(domains)).Count == 0)
                await fs.DeleteDirectoryAsync(domains);
        }
    }
}

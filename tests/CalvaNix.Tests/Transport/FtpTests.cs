/*
 * Runs FileSystemJob over the FTP host in plain and TLS mode and checks certificate pinning. A TLS
 * connection records the server certificate in the HostKeyStore. A later connection against a
 * different pinned fingerprint is refused, and the pin is left as it was.
 */
using CalvaNix.Tests.Hosts;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Ftp;
using CalvaNix.Transport.HostKeys;

namespace CalvaNix.Tests.Transport;

public sealed class FtpTests(FtpHost host) : IClassFixture<FtpHost>
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Browses_and_changes_files_over_ftp_and_ftps(bool tls)
    {
        using var connections = new Connections();
        await using var fs = await connections.Factory.OpenFileSystemAsync(connections.WithPassword(host.Profile(tls), host.Password));
        await FileSystemJob.RunAsync(fs, await fs.GetInitialDirectoryAsync());
        // The self-signed certificate is pinned on first use; plain FTP has none.
        Assert.Equal(tls ? [FtpSessionFactory.CertificateAlgorithm] : [], connections.HostKeys.Find(host.Host, host.Port).Select(k => k.Algorithm));
    }

    [Fact]
    public async Task A_certificate_other_than_the_pinned_one_is_refused()
    {
        using var connections = new Connections();
        var profile = connections.WithPassword(host.Profile(), host.Password);
        // Opening and closing once records the certificate's pin.
        await (await connections.Factory.OpenFileSystemAsync(profile)).DisposeAsync();
        var actual = connections.HostKeys.Find(host.Host, host.Port).Single().FingerprintSha256;
        // Replaces the pin with fingerprint "other" for the same host, port and algorithm.
        connections.HostKeys.Pin(new HostKeyRecord(host.Host, host.Port, FtpSessionFactory.CertificateAlgorithm, "other", DateTimeOffset.UtcNow));

        var changed = await Assert.ThrowsAsync<HostKeyChangedException>(() => connections.Factory.OpenFileSystemAsync(profile));
        // The exception names both the pinned fingerprint and the one the server presented.
        Assert.Equal(("other", actual), (changed.ExpectedFingerprint, changed.ActualFingerprint));
        // A refused connection must not overwrite the pin with the presented certificate.
        Assert.Equal("other", connections.HostKeys.Find(host.Host, host.Port).Single().FingerprintSha256);
    }
}

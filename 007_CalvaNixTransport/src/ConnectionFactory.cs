using CalvaNix.Core.Model;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Ftp;
using CalvaNix.Transport.Sessions;
using CalvaNix.Transport.Sftp;

namespace CalvaNix.Transport;

/// <summary>Opens the file system, shell or tunnel of a connection, each in a slot of the host's pool.</summary>
public interface IConnectionFactory
{
    Task<IFileSystem> OpenFileSystemAsync(ConnectionProfile profile, CancellationToken cancellationToken = default);

    /// <summary>A shell on the server; null for FTP and FTPS, which have none.</summary>
    Task<IRemoteExec?> OpenExecAsync(ConnectionProfile profile, CancellationToken cancellationToken = default);

    /// <summary>A local port forwarded through the SSH login to <paramref name="remoteHost"/>:<paramref name="remotePort"/>.</summary>
    Task<SshTunnel> OpenTunnelAsync(ConnectionProfile profile, string remoteHost, int remotePort, CancellationToken cancellationToken = default);
}

/// <summary>
/// Takes a slot from the pool, opens through the SSH or FTP factory, and gives the slot back when
/// opening fails (the factories leave the lease to their caller); an open session owns its slot.
/// </summary>
public sealed class ConnectionFactory(ConnectionPool pool, SshSessionFactory ssh, FtpSessionFactory ftp) : IConnectionFactory
{
    public Task<IFileSystem> OpenFileSystemAsync(ConnectionProfile profile, CancellationToken cancellationToken = default) =>
        OpenAsync<IFileSystem>(profile, async lease => profile.Kind == ConnectionKind.Sftp
            ? await ssh.OpenSftpAsync(profile, lease, cancellationToken).ConfigureAwait(false)
            : await ftp.OpenAsync(profile, lease, cancellationToken).ConfigureAwait(false), cancellationToken);

    public async Task<IRemoteExec?> OpenExecAsync(ConnectionProfile profile, CancellationToken cancellationToken = default) =>
        profile.Kind != ConnectionKind.Sftp
            ? null
            : await OpenAsync<IRemoteExec>(profile, async lease =>
                await ssh.OpenExecAsync(profile, lease, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

    public Task<SshTunnel> OpenTunnelAsync(ConnectionProfile profile, string remoteHost, int remotePort, CancellationToken cancellationToken = default) =>
        OpenAsync(profile, lease => ssh.OpenTunnelAsync(profile, lease, remoteHost, remotePort, cancellationToken), cancellationToken);

    private async Task<T> OpenAsync<T>(ConnectionProfile profile, Func<ConnectionLease, Task<T>> open, CancellationToken cancellationToken)
    {
        var lease = await pool.AcquireAsync(profile.Host, profile.Port, cancellationToken).ConfigureAwait(false);
        try
        {
            return await open(lease).ConfigureAwait(false);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }
}

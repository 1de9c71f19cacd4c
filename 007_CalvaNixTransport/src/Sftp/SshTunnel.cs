/*
 * Owns a connected SSH client, its started local forward and the pool lease, and exposes the
 * loopback endpoint that local database clients connect to. IsOpen needs both the forward running
 * and the client connected.
 */
using CalvaNix.Transport.Sessions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace CalvaNix.Transport.Sftp;

/// <summary>
/// An SSH session with a local port forwarded to a remote host, so MariaDB/PostgreSQL can be
/// reached as <c>127.0.0.1:LocalPort</c> with ordinary connection strings.
/// </summary>
public sealed class SshTunnel : IAsyncDisposable
{
    private readonly SshClient _client;
    private readonly ForwardedPortLocal _port;
    private readonly ConnectionLease _lease;
    private readonly string _endpoint;
    private readonly ILogger _logger;

    internal SshTunnel(
        SshClient client, ForwardedPortLocal port, ConnectionLease lease, string endpoint, ILogger logger)
    {
        _client = client;
        _port = port;
        _lease = lease;
        _endpoint = endpoint;
        _logger = logger;
    }

    public string LocalHost => "127.0.0.1";
    /// <summary>
    /// BoundPort is the port the operating system assigned, since the forward was requested on port
    /// 0.
    /// </summary>
    public int LocalPort => (int)_port.BoundPort;
    public string RemoteHost => _port.Host;
    public int RemotePort => (int)_port.Port;
    public bool IsOpen => _port.IsStarted && _client.IsConnected;

    public ValueTask DisposeAsync()
    {
        try
        {
            if (_port.IsStarted)
            {
                _port.Stop();
            }

            _client.RemoveForwardedPort(_port);
            _port.Dispose();
            _client.Dispose();
        }
        catch (SshException ex)
        {
            _logger.LogDebug(ex, "Ignoring error while closing the tunnel to {Endpoint}", _endpoint);
        }
        catch (ObjectDisposedException)
        {
            // already closed
        }
        finally
        {
            // Releasing the lease in finally returns the pool slot even when stopping or disposing
            // throws; SSH and disposed-object errors are swallowed, so disposal does not fail on
            // them.
            _lease.Dispose();
        }

        return ValueTask.CompletedTask;
    }
}

/*
 * Turns a ConnectionProfile into a connected SSH.NET client and wraps it as an SFTP filesystem, a
 * command runner or a local port tunnel, each of which takes over the pool lease it is given.
 * BuildConnectionInfo resolves credentials from the secret store before any network traffic.
 * ConnectAsync checks the server's host key against the HostKeyStore and maps SSH.NET failures to
 * the transport's own exception types. When opening fails after the client exists, only the client
 * is disposed here; the lease stays with the caller.
 */
using System.Text;
using CalvaNix.Core.Model;
using CalvaNix.Core.Secrets;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.HostKeys;
using CalvaNix.Transport.Sessions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace CalvaNix.Transport.Sftp;

/// <summary>Opens SSH/SFTP sessions from connection profiles, enforcing host-key pinning.</summary>
public sealed class SshSessionFactory
{
    /// <summary>
    /// Applied as ConnectionInfo.Timeout in BuildConnectionInfo.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(25);

    private readonly ISecretStore _secrets;
    private readonly HostKeyStore _hostKeys;
    private readonly ILogger<SshSessionFactory> _logger;

    public SshSessionFactory(ISecretStore secrets, HostKeyStore hostKeys, ILogger<SshSessionFactory> logger)
    {
        _secrets = secrets;
        _hostKeys = hostKeys;
        _logger = logger;
    }

    /// <summary>Opens an authenticated SFTP session that owns a pool lease.</summary>
    public async Task<SftpFileSystem> OpenSftpAsync(
        ConnectionProfile profile, ConnectionLease lease, CancellationToken cancellationToken)
    {
        // BuildConnectionInfo runs before the try, so missing credentials throw before any client
        // exists and nothing needs disposing.
        var client = new SftpClient(BuildConnectionInfo(profile));
        try
        {
            await ConnectAsync(client, profile, cancellationToken).ConfigureAwait(false);
            return new SftpFileSystem(client, lease, profile, _logger);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Opens an authenticated SSH session for running remote commands.</summary>
    public async Task<SshExec> OpenExecAsync(
        ConnectionProfile profile, ConnectionLease lease, CancellationToken cancellationToken)
    {
        var client = new SshClient(BuildConnectionInfo(profile));
        try
        {
            await ConnectAsync(client, profile, cancellationToken).ConfigureAwait(false);
            return new SshExec(client, lease, profile, _logger);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens an SSH session with a local port forwarded to <paramref name="remoteHost"/>:<paramref name="remotePort"/>.
    /// Used to reach a remote MySQL/PostgreSQL server over the tunnel.
    /// </summary>
    public async Task<SshTunnel> OpenTunnelAsync(
        ConnectionProfile profile, ConnectionLease lease, string remoteHost, int remotePort,
        CancellationToken cancellationToken)
    {
        var client = new SshClient(BuildConnectionInfo(profile));
        try
        {
            await ConnectAsync(client, profile, cancellationToken).ConfigureAwait(false);
            // Port 0 on the loopback address lets the operating system choose a free local port,
            // which is only known from BoundPort after Start.
            var forward = new ForwardedPortLocal("127.0.0.1", 0, remoteHost, (uint)remotePort);
            client.AddForwardedPort(forward);
            // Errors raised by the forward after it starts are only logged; they neither close the
            // tunnel nor reach the caller.
            forward.Exception += (_, e) =>
                _logger.LogWarning(e.Exception, "Tunnel to {Host}:{Port} via {Endpoint} reported an error",
                    remoteHost, remotePort, profile.Endpoint);
            forward.Start();
            _logger.LogInformation("Tunnel 127.0.0.1:{Local} -> {Host}:{Port} via {Endpoint}",
                forward.BoundPort, remoteHost, remotePort, profile.Endpoint);
            return new SshTunnel(client, forward, lease, profile.Endpoint, _logger);
        }
        catch (SshException ex) when (ex is not SshConnectionException and not SshAuthenticationException)
        {
            // Failures from adding or starting the forward are reported as TransportException
            // naming the endpoint. The filter leaves connection and authentication errors to the
            // general clause, which rethrows them unchanged.
            client.Dispose();
            throw new TransportException($"Could not forward a port through {profile.Endpoint}: {ex.Message}", ex);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    internal ConnectionInfo BuildConnectionInfo(ConnectionProfile profile)
    {
        // Profiles of any other kind are rejected before any secret is read.
        if (profile.Kind != ConnectionKind.Sftp)
        {
            throw new ArgumentException($"Profile '{profile.Name}' is not an SFTP connection.", nameof(profile));
        }

        var methods = new List<AuthenticationMethod>();
        switch (profile.Auth)
        {
            case AuthMethod.Password:
            {
                // A missing saved password fails here, before any connection attempt, with a
                // message asking the user to edit the connection.
                var password = _secrets.Get(profile.PasswordRef)
                    ?? throw new AuthenticationFailedException(
                        $"No password is saved for '{profile.Name}'. Edit the connection and enter it.");
                methods.Add(new PasswordAuthenticationMethod(profile.Username, password));
                // Many hosts deny the plain 'password' method and offer it only via keyboard-interactive.
                var kbd = new KeyboardInteractiveAuthenticationMethod(profile.Username);
                // The handler answers only prompts whose text contains password, ignoring case,
                // with the saved password; any other prompt gets no response.
                kbd.AuthenticationPrompt += (_, e) =>
                {
                    foreach (var prompt in e.Prompts)
                    {
                        if (prompt.Request.Contains("password", StringComparison.OrdinalIgnoreCase))
                        {
                            prompt.Response = password;
                        }
                    }
                };
                // Both methods are offered, plain password first, so either one the server accepts
                // can complete the login.
                methods.Add(kbd);
                break;
            }
            case AuthMethod.PrivateKey:
                methods.Add(new PrivateKeyAuthenticationMethod(profile.Username, LoadPrivateKey(profile)));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(profile), profile.Auth, "Unknown authentication method.");
        }

        // UTF-8 is set as the encoding SSH.NET uses for text such as remote paths and command
        // output.
        return new ConnectionInfo(profile.Host, profile.Port, profile.Username, methods.ToArray())
        {
            Timeout = ConnectTimeout,
            Encoding = Encoding.UTF8,
        };
    }

    private PrivateKeyFile LoadPrivateKey(ConnectionProfile profile)
    {
        var path = profile.PrivateKeyPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new AuthenticationFailedException(
                $"'{profile.Name}' uses key authentication but has no private key file set.");
        }

        // The path is checked before reading so a missing file gives a plain message rather than a
        // library error.
        if (!File.Exists(path))
        {
            throw new AuthenticationFailedException($"Private key file not found: {path}");
        }

        var passphrase = _secrets.Get(profile.KeyPassphraseRef);
        try
        {
            // With no saved passphrase the key is opened without one; an encrypted key then raises
            // SshPassPhraseNullOrEmptyException, reported as needing a passphrase.
            return string.IsNullOrEmpty(passphrase)
                ? new PrivateKeyFile(path)
                : new PrivateKeyFile(path, passphrase);
        }
        catch (SshPassPhraseNullOrEmptyException ex)
        {
            throw new AuthenticationFailedException(
                $"The private key for '{profile.Name}' needs a passphrase.", ex);
        }
        catch (SshException ex)
        {
            // Every key read failure, from SSH.NET or from file IO, becomes
            // AuthenticationFailedException, so callers handle one error type for bad credentials.
            throw new AuthenticationFailedException(
                $"The private key for '{profile.Name}' could not be read: {ex.Message}", ex);
        }
        catch (IOException ex)
        {
            throw new AuthenticationFailedException(
                $"The private key for '{profile.Name}' could not be read: {ex.Message}", ex);
        }
    }

    private async Task ConnectAsync(BaseClient client, ConnectionProfile profile, CancellationToken cancellationToken)
    {
        client.KeepAliveInterval = TransportLimits.KeepAliveInterval;
        // Set by the HostKeyReceived handler during the handshake and read afterwards by the catch
        // filter, which separates a rejected host key from other connection failures.
        HostKeyVerification? verification = null;

        client.HostKeyReceived += (_, e) =>
        {
            var presented = new HostKeyRecord(
                profile.Host, profile.Port, e.HostKeyName, e.FingerPrintSHA256, DateTimeOffset.UtcNow);
            verification = HostKeyVerifier.Verify(_hostKeys, presented);
            // Trust is refused only for a Changed verdict; any other verdict, including pinning on
            // first use, lets the handshake continue.
            e.CanTrust = verification.Verdict != HostKeyVerdict.Changed;

            switch (verification.Verdict)
            {
                case HostKeyVerdict.PinnedOnFirstUse:
                    _logger.LogInformation("Pinned host key for {Host}:{Port}: {Algorithm} SHA256:{Fingerprint}",
                        profile.Host, profile.Port, e.HostKeyName, e.FingerPrintSHA256);
                    break;
                case HostKeyVerdict.Changed:
                    _logger.LogError("HOST KEY CHANGED for {Host}:{Port}: pinned SHA256:{Expected}, presented {Algorithm} SHA256:{Actual}",
                        profile.Host, profile.Port, verification.Pinned?.FingerprintSha256, e.HostKeyName, e.FingerPrintSHA256);
                    break;
            }
        };

        try
        {
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SshConnectionException ex) when (verification?.Verdict == HostKeyVerdict.Changed)
        {
            // This filtered clause must stay ahead of the plain SshConnectionException clause. It
            // reports both fingerprints, using (none) when no pinned record came back.
            var v = verification;
            throw new HostKeyChangedException(profile.Host, profile.Port, v.Presented.Algorithm,
                v.Pinned?.FingerprintSha256 ?? "(none)", v.Presented.FingerprintSha256, ex);
        }
        catch (SshAuthenticationException ex)
        {
            // A server rejecting the offered credentials is treated as a credential problem rather
            // than a transient one.
            throw new AuthenticationFailedException($"Login to {profile.Endpoint} was rejected: {ex.Message}", ex);
        }
        catch (SshConnectionException ex)
        {
            // Connection drops, timeouts, socket and proxy errors are all marked transient.
            // Exceptions of other types, such as cancellation, pass through unwrapped.
            throw new TransientTransportException($"Could not connect to {profile.Host}:{profile.Port}: {ex.Message}", ex);
        }
        catch (SshOperationTimeoutException ex)
        {
            throw new TransientTransportException($"Timed out connecting to {profile.Host}:{profile.Port}.", ex);
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            throw new TransientTransportException($"Could not reach {profile.Host}:{profile.Port}: {ex.Message}", ex);
        }
        catch (ProxyException ex)
        {
            throw new TransientTransportException($"Proxy error connecting to {profile.Host}:{profile.Port}: {ex.Message}", ex);
        }
    }
}

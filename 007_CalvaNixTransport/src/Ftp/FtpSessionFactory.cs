using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using CalvaNix.Core.Model;
using CalvaNix.Core.Secrets;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.HostKeys;
using CalvaNix.Transport.Sessions;
using FluentFTP;
using FluentFTP.Exceptions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Transport.Ftp;

/// <summary>
/// Builds connected <see cref="FtpFileSystem"/> instances from a <see cref="ConnectionProfile"/>
/// and its stored password.
/// </summary>
public sealed class FtpSessionFactory
{
    /// <summary>Fingerprint algorithm recorded for a TLS endpoint; a certificate has no SSH key type.</summary>
    public const string CertificateAlgorithm = "x509-sha256";

    /// <summary>
    /// How long to wait for the TCP connection (25 seconds).
    /// </summary>
    private const int ConnectTimeoutMs = 25_000;

    // A client left talking to a server that has gone silent mid-transfer must eventually fail
    // rather than hang.
    private const int ReadTimeoutMs = 60_000;

    private readonly ISecretStore _secrets;
    private readonly HostKeyStore _hostKeys;
    private readonly ILogger<FtpSessionFactory> _logger;

    public FtpSessionFactory(ISecretStore secrets, HostKeyStore hostKeys, ILogger<FtpSessionFactory> logger)
    {
        _secrets = secrets;
        _hostKeys = hostKeys;
        _logger = logger;
    }

    /// <param name="profile">Must be an FTP or FTPS profile.</param>
    /// <param name="lease">Ownership of the connection slot this session will sit in; disposed with the session.</param>
    /// <exception cref="AuthenticationFailedException">Wrong credentials, an unknown user, or no stored password.</exception>
    /// <exception cref="HostKeyChangedException">A TLS certificate that does not match its pin while negotiating FTPS.</exception>
    /// <exception cref="TransientTransportException">The host is unreachable or does not answer as FTP.</exception>
    /// <exception cref="ServerBusyException">The server refused the connection as over its limit.</exception>
    /// <exception cref="ArgumentException"><paramref name="profile"/> is not an FTP/FTPS profile.</exception>
    public async Task<FtpFileSystem> OpenAsync(ConnectionProfile profile, ConnectionLease lease, CancellationToken cancellationToken)
    {
        if (profile.Kind is not (ConnectionKind.Ftp or ConnectionKind.Ftps))
            throw new ArgumentException($"Profile '{profile.Name}' is not an FTP connection.", nameof(profile));

        var password = _secrets.Get(profile.PasswordRef)
            ?? throw new AuthenticationFailedException($"No password is saved for '{profile.Name}'. Edit the connection and enter it.");

        var client = new AsyncFtpClient(
            profile.Host,
            profile.Username,
            password,
            profile.Port,
            BuildConfig(profile));

        HostKeyVerification? verification = null;
        client.ValidateCertificate += (_, e) =>
        {
            var presented = new HostKeyRecord(profile.Host, profile.Port, CertificateAlgorithm,
                Fingerprint(e.Certificate), DateTimeOffset.UtcNow);
            // A certificate that validates normally is always accepted, but it is still pinned on
            // first use so that a later certificate with policy errors is compared against it.
            if (e.PolicyErrors == SslPolicyErrors.None)
            {
                HostKeyVerifier.Verify(_hostKeys, presented);
                e.Accept = true;
                return;
            }

            // Every failure class is assessed against the pin rather than tolerated: a self-signed or
            // expired certificate gets no free pass just by being inconvenient.
            // The outcome is captured so that MapConnectError can tell a pin mismatch from any
            // other TLS failure after Connect throws.
            verification = HostKeyVerifier.Verify(_hostKeys, presented);

            // First use and a matching pin are both accepted even with policy errors; only a
            // changed pin rejects the handshake.
            e.Accept = verification.Verdict != HostKeyVerdict.Changed;
            switch (verification.Verdict)
            {
                case HostKeyVerdict.PinnedOnFirstUse:
                    _logger.LogInformation("Pinned TLS certificate for {Host}:{Port} ({PolicyErrors}): SHA256:{Fingerprint}",
                        profile.Host, profile.Port, e.PolicyErrors, presented.FingerprintSha256);
                    break;
                case HostKeyVerdict.Changed:
                    _logger.LogError("TLS CERTIFICATE CHANGED for {Host}:{Port}: pinned SHA256:{Expected}, presented SHA256:{Actual}",
                        profile.Host, profile.Port, verification.Pinned?.FingerprintSha256, presented.FingerprintSha256);
                    break;
            }
        };

        try
        {
            await client.Connect(cancellationToken).ConfigureAwait(false);
            return new FtpFileSystem(client, lease, profile, _logger);
        }
        catch (Exception ex)
        {
            // The client is disposed here because the session that would have owned it was never
            // created; the lease stays with the caller.
            client.Dispose();
            throw MapConnectError(ex, profile, verification);
        }
    }

    internal static FtpConfig BuildConfig(ConnectionProfile profile)
    {
        return new FtpConfig
        {
            // Explicit FTPS asks for TLS on the ordinary port after connecting; implicit FTPS is TLS
            // from the first byte.
            EncryptionMode = profile.Kind != ConnectionKind.Ftps
                ? FtpEncryptionMode.None
                : profile.FtpsMode == FtpsMode.Implicit ? FtpEncryptionMode.Implicit : FtpEncryptionMode.Explicit,

            // For FTPS this puts TLS onto the data channel as well.
            DataConnectionEncryption = true,

            // On-first-use certificate acceptance belongs to this agent's pinned store with its own
            // diagnostics, not to FluentFTP's: that hook would accept changed and expired certificates
            // without a word, which is exactly what the fingerprint pin exists to catch.
            ValidateAnyCertificate = false,
            ValidateCertificateRevocation = false,

            ConnectTimeout = ConnectTimeoutMs,
            ReadTimeout = ReadTimeoutMs,
            DataConnectionConnectTimeout = ConnectTimeoutMs,
            DataConnectionReadTimeout = ReadTimeoutMs,

            DataConnectionType = FtpDataConnectionType.PASV,

            RetryAttempts = 1,
            SocketKeepAlive = true,

            // UTC keeps the listing values independent of the host's timezone and of daylight-saving moves.
            TimeConversion = FtpDate.UTC,

            // Keep credentials out of anything FluentFTP decides to log on our behalf.
            LogPassword = false,
            LogUserName = false,
        };
    }

    internal static string Fingerprint(X509Certificate certificate)
    {
        // base64 rather than colon-hex: the presented pin rides in an exception and a log line, and
        // the requirement is a short stable string, not a friendly one.
        return Convert.ToBase64String(certificate.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256)).TrimEnd('=');
    }

    private static TransportException MapConnectError(Exception ex, ConnectionProfile profile, HostKeyVerification? verification)
    {
        switch (ex)
        {
            case TransportException transport:
                return transport;

            // The TLS failure is reported as a changed key only when the validation callback
            // actually saw a mismatch; other handshake failures are treated as transient.
            case AuthenticationException when verification?.Verdict == HostKeyVerdict.Changed:
                return new HostKeyChangedException(
                    profile.Host,
                    profile.Port,
                    CertificateAlgorithm,
                    verification.Pinned?.FingerprintSha256 ?? "(none)",
                    verification.Presented.FingerprintSha256);

            case AuthenticationException auth:
                return new TransientTransportException(
                    $"TLS handshake with {profile.Host}:{profile.Port} failed: {auth.Message}", auth);

            // FtpAuthenticationException derives from FtpCommandException, so it must be matched
            // before the generic command case.
            case FtpAuthenticationException deniedAuth:
                return new AuthenticationFailedException($"Login to {profile.Endpoint} was rejected: {deniedAuth.Message}", deniedAuth);

            case FtpCommandException command:
                return FtpFileSystem.MapCommandException(command, profile.Host, profile.Endpoint);

            case System.Net.Sockets.SocketException or IOException or TimeoutException:
                return new TransientTransportException($"Could not reach {profile.Host}:{profile.Port}: {ex.Message}", ex);

            // FtpException sits after its more specific subclasses above, which would otherwise
            // never be reached.
            case FtpException ftp:
                return new TransportException($"FTP error connecting to {profile.Host}:{profile.Port}: {ftp.Message}", ftp);

            default:
                return new TransportException($"Could not connect to {profile.Host}:{profile.Port}: {ex.Message}", ex);
        }
    }
}

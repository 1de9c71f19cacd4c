namespace CalvaNix.Transport.Abstractions;

/// <summary>Anything that went wrong talking to a server, in words a person can act on.</summary>
public class TransportException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>The connection dropped or timed out: trying again later may work.</summary>
public class TransientTransportException(string message, Exception? inner = null) : TransportException(message, inner);

/// <summary>The server asked us to come back later (too many connections, 421).</summary>
public sealed class ServerBusyException(string message, TimeSpan retryAfter, Exception? inner = null)
    : TransientTransportException(message, inner)
{
    public TimeSpan RetryAfter { get; } = retryAfter;
}

/// <summary>The server refused the login; never retried.</summary>
public sealed class AuthenticationFailedException(string message, Exception? inner = null) : TransportException(message, inner);

/// <summary>The server's key is not the one pinned on first use.</summary>
public sealed class HostKeyChangedException(string host, int port, string algorithm, string expectedFingerprint, string actualFingerprint, Exception? inner = null)
    : TransportException($"The host key of {host}:{port} changed: pinned SHA256:{expectedFingerprint}, presented {algorithm} SHA256:{actualFingerprint}.", inner)
{
    public string Host { get; } = host;
    public int Port { get; } = port;
    public string Algorithm { get; } = algorithm;
    public string ExpectedFingerprint { get; } = expectedFingerprint;
    public string ActualFingerprint { get; } = actualFingerprint;
}

public sealed class RemotePathNotFoundException(string path, Exception? inner = null)
    : TransportException($"Not found: {path}", inner)
{
    public string Path { get; } = path;
}

public sealed class PermissionDeniedException(string path, Exception? inner = null)
    : TransportException($"Permission denied: {path}", inner)
{
    public string Path { get; } = path;
}

public sealed class RemoteEntryExistsException(string path)
    : TransportException($"Already exists: {path}")
{
    public string Path { get; } = path;
}

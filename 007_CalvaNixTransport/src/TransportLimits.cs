/*
 * Shared limits for connections per host and keep-alive timing.
 */
namespace CalvaNix.Transport;

public static class TransportLimits
{
    public const int MaxConnectionsPerHost = 4;
    public static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(30);
}

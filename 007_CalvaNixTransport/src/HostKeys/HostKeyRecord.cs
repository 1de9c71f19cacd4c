namespace CalvaNix.Transport.HostKeys;

/// <summary>A server key (or FTPS certificate) pinned on first use: one line of known_hosts.json.</summary>
public sealed record HostKeyRecord(string Host, int Port, string Algorithm, string FingerprintSha256, DateTimeOffset FirstSeen)
{
    /// <summary>The host and port the key belongs to, as the store looks it up.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Key => MakeKey(Host, Port);

    public static string MakeKey(string host, int port) => Sessions.ConnectionPool.KeyFor(host, port);
}

using System.Collections.Concurrent;

namespace CalvaNix.Core.Secrets;

/// <summary>
/// A process-local, non-persistent secret store.
/// Secrets live only for the process lifetime and are never written anywhere.
/// </summary>
public sealed class InMemorySecretStore : ISecretStore
{
    /// <summary>
    /// Ordinal comparison matches the persistent store, so both stores treat keys identically.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _entries = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public void Set(CredentialRef reference, string secret) => _entries[reference.Key] = secret;

    /// <inheritdoc />
    public string? Get(CredentialRef reference) =>
        _entries.TryGetValue(reference.Key, out var value) ? value : null;

    /// <inheritdoc />
    public bool Remove(CredentialRef reference) => _entries.TryRemove(reference.Key, out _);

    /// <inheritdoc />
    public bool Contains(CredentialRef reference) => _entries.ContainsKey(reference.Key);
}

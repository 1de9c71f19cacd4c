using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using CalvaNix.Core.Settings;

namespace CalvaNix.Core.Secrets;

/// <summary>
/// Windows-only secret storage. Secrets are encrypted with DPAPI's
/// <c>CurrentUser</c> scope, with the reference key mixed in as extra entropy so one protected
/// value cannot be copied under another name.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore : ISecretStore
{
    /// <summary>Prefix of the per-reference entropy passed to DPAPI.</summary>
    private const string EntropyPrefix = "CalvaNix.secret.v1:";

    /// <summary>
    /// Loaded once in the constructor; after that the in-memory dictionary is authoritative and
    /// each Save writes the whole map back.
    /// </summary>
    private readonly JsonFileStore<Dictionary<string, string>> _store;

    private readonly Dictionary<string, string> _entries;

    /// <remarks>
    /// A <b>single</b> lock serialises both the dictionary and its disk write, so the file on disk
    /// can never be older than the dictionary in memory.
    /// </remarks>
    private readonly object _gate = new();

    public DpapiSecretStore(string path)
    {
        // A missing file yields an empty map with ordinal keys, so reference keys that differ only
        // in case are separate entries.
        _store = new JsonFileStore<Dictionary<string, string>>(
            path,
            static () => new Dictionary<string, string>(StringComparer.Ordinal));
        _entries = _store.Load();
    }

    /// <summary>Where an unreadable store file was moved, or <see langword="null"/>.</summary>
    public string? QuarantinedPath => _store.QuarantinedPath;

    /// <inheritdoc />
    public void Set(CredentialRef reference, string secret)
    {
        ArgumentNullException.ThrowIfNull(secret);

        // Encrypting before taking the lock keeps the DPAPI call out of the critical section; only
        // the map update and the write are serialised.
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(secret), EntropyFor(reference), DataProtectionScope.CurrentUser);

        lock (_gate)
        {
            _entries[reference.Key] = Convert.ToBase64String(protectedBytes);

            // Saving inside the lock keeps two concurrent writers from persisting their snapshots
            // out of order.
            _store.Save(_entries);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Returns <see langword="null"/> when the blob won't decrypt or is not valid base64, so the
    /// caller treats it like a missing secret. It never hands back a partial or mangled value.
    /// </remarks>
    public string? Get(CredentialRef reference)
    {
        string? blob;
        lock (_gate)
        {
            // Only the lookup needs the lock; decryption runs outside it on the local copy of the
            // blob.
            if (!_entries.TryGetValue(reference.Key, out blob))
            {
                return null;
            }
        }

        try
        {
            // The entropy must match the one used in Set exactly, so a blob stored under a
            // different key fails here and comes back as null.
            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(blob), EntropyFor(reference), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (CryptographicException)
        {
            // The DPAPI key cannot decrypt this blob. Treat this exactly like a missing secret
            // and do not rethrow.
            return null;
        }
        catch (FormatException)
        {
            // Not valid base64. Same recovery.
            return null;
        }
    }

    /// <inheritdoc />
    public bool Remove(CredentialRef reference)
    {
        lock (_gate)
        {
            // Removing an absent key writes nothing, so a no-op Remove leaves the file untouched.
            if (!_entries.Remove(reference.Key))
            {
                return false;
            }

            _store.Save(_entries);
            return true;
        }
    }

    /// <inheritdoc />
    public bool Contains(CredentialRef reference) => Get(reference) is not null;

    /// <summary>Binds a protected blob to the reference key it was stored under.</summary>
    private static byte[] EntropyFor(CredentialRef reference)
        => Encoding.UTF8.GetBytes(EntropyPrefix + reference.Key);
}

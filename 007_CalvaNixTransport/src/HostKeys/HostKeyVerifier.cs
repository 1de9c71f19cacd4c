using CalvaNix.Core.Model;

namespace CalvaNix.Transport.HostKeys;

/// <summary>
/// The three answers a presented host key can get. Trust-on-first-use is the SSH convention and the app's:
/// pin whatever arrives, then refuse any later key that differs — loudly, because that difference means the
/// machine answering is not the machine that was pinned.
/// </summary>
public enum HostKeyVerdict
{
    /// <summary>No key is pinned for this host — pin this one.</summary>
    PinnedOnFirstUse,

    /// <summary>The pinned fingerprint matches — proceed.</summary>
    Match,

    /// <summary>A different key than the pinned one — refuse.</summary>
    Changed,
}

/// <summary>The pinned key beside the presented one, so a caller can name the two fingerprints.</summary>
public sealed record HostKeyVerification(HostKeyVerdict Verdict, HostKeyRecord Presented, HostKeyRecord? Pinned);

public static class HostKeyVerifier
{
    public static HostKeyVerification Verify(HostKeyStore store, HostKeyRecord presented)
    {
        // All algorithms for the host are fetched, so having any pinned key at all means this is
        // not a first use.
        var existing = store.Find(presented.Host, presented.Port);
        if (existing.Count == 0)
        {
            // Pin saves to disk before the verdict returns, so the next connection already sees
            // this key.
            store.Pin(presented);
            return new HostKeyVerification(HostKeyVerdict.PinnedOnFirstUse, presented, Pinned: null);
        }

        // Compare like-for-like algorithms; a key of an algorithm never pinned for this host counts as changed.
        var sameAlgorithm = existing.FirstOrDefault(k => string.Equals(k.Algorithm, presented.Algorithm, StringComparison.OrdinalIgnoreCase));
        if (sameAlgorithm is null)
        {
            // The first pinned record is returned only so the caller has a fingerprint to show;
            // nothing is pinned for the new algorithm.
            return new HostKeyVerification(HostKeyVerdict.Changed, presented, existing[0]);
        }

        // Fingerprints are compared exactly, case-sensitive, while algorithm names are compared
        // ignoring case.
        return string.Equals(sameAlgorithm.FingerprintSha256, presented.FingerprintSha256, StringComparison.Ordinal)
            ? new HostKeyVerification(HostKeyVerdict.Match, presented, sameAlgorithm)
            : new HostKeyVerification(HostKeyVerdict.Changed, presented, sameAlgorithm);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaNix.Sync.State;
using CalvaNix.Sync.Watch;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Sync.Engine;

/// <summary>
/// First connection of a profile: work out which of the files on both sides are already the same
/// before copying anything, so in the common case where the trees were seeded out of band nothing
/// is transferred.
///
/// Two sizes agreeing is the cheap test. It is not enough: a file rewritten by an editor can keep
/// the same size, so where the server can run commands the bytes are compared by hash. That is why
/// the result says whether they were.
/// </summary>
public static class Baseline
{
    /// <summary>
    /// Lists the server, then hashes only the paths present on both sides. Hashing happens only
    /// when exec is non-null; without it the result is size-only and says so.
    /// </summary>
    public static async Task<BaselineResult> RunAsync(
        PathMap map,
        LocalSnapshot local,
        IRemoteExec? exec,
        IFileSystem fileSystem,
        Func<string, bool, bool> isIgnored,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report("Listing the server…");
        IReadOnlyList<RemoteFile> remote = await RemoteLister
            .ListAsync(exec, fileSystem, map.RemoteRoot, isIgnored, cancellationToken)
            .ConfigureAwait(false);
        // ToDictionary throws on a duplicate path, so the lister must return each relative path
        // once. Ordinal matching means paths differing only in case count as different files.
        var remoteByPath = remote.ToDictionary(r => r.RelativePath, StringComparer.Ordinal);

        var both = local.Files.Keys.Where(remoteByPath.ContainsKey).ToList();
        // Stays empty when hashing is skipped, and Compare then never reads it because usedHashes
        // is false.
        IReadOnlyDictionary<string, string> remoteHashes = new Dictionary<string, string>();
        var localHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        bool usedHashes = exec is not null;

        // With no shared paths, there is nothing to hash on either side, but usedHashes stays
        // true.
        if (usedHashes && both.Count > 0)
        {
            progress?.Report($"Hashing {both.Count:N0} files on the server…");
            remoteHashes = await ServerHashes.ComputeAsync(
                exec!, map.RemoteRoot, both, cancellationToken).ConfigureAwait(false);

            progress?.Report($"Hashing {both.Count:N0} files here…");
            // One file at a time; a file that cannot be read gets a null hash rather than stopping
            // the run.
            foreach (string rel in both)
                localHashes[rel] = await LocalHash.Sha256Async(
                    map.ToLocal(rel), cancellationToken).ConfigureAwait(false);
        }

        return Compare(local, remoteByPath, usedHashes, localHashes, remoteHashes, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The pure part, kept apart from the filesystem and the wire so the verdict rules can be
    /// tested without either. <paramref name="usedHashes"/> says which comparison produced the
    /// values in the maps; a local file with no hash is unreadable, one with no server hash differs.
    /// </summary>
    internal static BaselineResult Compare(
        LocalSnapshot local,
        IReadOnlyDictionary<string, RemoteFile> remote,
        bool usedHashes,
        IReadOnlyDictionary<string, string> localHashes,
        IReadOnlyDictionary<string, string> remoteHashes,
        DateTimeOffset at)
    {
        var entries = new List<BaselineEntry>();

        foreach ((string rel, var l) in local.Files)
        {
            if (!remote.TryGetValue(rel, out var r))
            {
                entries.Add(new BaselineEntry(rel, BaselineVerdict.LocalOnly, l, null, null, null));
                continue;
            }
            if (!usedHashes)
            {
                // Size-only: 100 bytes on both sides counts as Identical even if the bytes differ.
                entries.Add(new BaselineEntry(rel, l.Size == r.Size ? BaselineVerdict.Identical : BaselineVerdict.Differs,
                    l, r, null, null));
                continue;
            }
            localHashes.TryGetValue(rel, out string? lh);
            remoteHashes.TryGetValue(rel, out string? rh);
            // An unreadable local file gets its own verdict instead of Differs, because its
            // contents are unknown.
            if (lh is null) { entries.Add(new BaselineEntry(rel, BaselineVerdict.LocalUnreadable, l, r, null, rh)); continue; }
            // A missing server hash counts as Differs, so the file is never assumed to match.
            if (rh is null) { entries.Add(new BaselineEntry(rel, BaselineVerdict.Differs, l, r, lh, null)); continue; }
            // Case is ignored so uppercase and lowercase hex from either side compare equal.
            bool same = string.Equals(lh, rh, StringComparison.OrdinalIgnoreCase);
            entries.Add(new BaselineEntry(rel, same ? BaselineVerdict.Identical : BaselineVerdict.Differs, l, r, lh, rh));
        }
        foreach ((string rel, var r) in remote)
            if (!local.Files.ContainsKey(rel))
                entries.Add(new BaselineEntry(rel, BaselineVerdict.ServerOnly, null, r, null, null));

        // Sorted ordinally so the entry order stays the same whatever order the dictionaries
        // enumerate in.
        return new BaselineResult(entries.OrderBy(e => e.RelativePath, StringComparer.Ordinal).ToList(), usedHashes, at);
    }
}

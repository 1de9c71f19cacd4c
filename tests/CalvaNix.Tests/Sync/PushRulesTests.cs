/*
 * Checks two rules. PushPlanner turns one pending change into uploads, deletions, deletions held
 * back or ignored paths. Pusher.ConflictCheck decides when the server's stamp holds a push back.
 * Each planner case gets a fresh temporary folder holding a.txt, a.swp and sub/a.txt, plus a
 * profile and a known state for a.txt and gone.txt.
 */
using CalvaNix.Core.Model;
using CalvaNix.Sync.Engine;
using CalvaNix.Sync.Ignore;
using CalvaNix.Sync.State;
using CalvaNix.Sync.Watch;

namespace CalvaNix.Tests.Sync;

/// <summary>What a batch of changes turns into, and when the server's copy holds a change back.</summary>
public sealed class PushRulesTests
{
    /// <summary>
    /// A backslash path is planned as sub/a.txt. A "modified" file that is missing on disk but
    /// known becomes a deletion, which is held back when mirroring is off. Deleting a never-known
    /// file, a directory, or a path containing ".." plans nothing. a.swp lands in Ignored under the
    /// loaded rules.
    /// </summary>
    [Theory]
    [InlineData("a.txt", ChangeKind.Modified, true, "upload")]
    [InlineData("sub\\a.txt", ChangeKind.Modified, true, "upload sub/a.txt")]
    [InlineData("a.txt", ChangeKind.Deleted, true, "delete")]
    [InlineData("gone.txt", ChangeKind.Modified, true, "delete")]
    [InlineData("gone.txt", ChangeKind.Deleted, false, "not mirrored")]
    [InlineData("never.txt", ChangeKind.Deleted, true, "")]
    [InlineData("sub", ChangeKind.Modified, true, "")]
    [InlineData("a/../a.txt", ChangeKind.Modified, true, "")]
    [InlineData("a.swp", ChangeKind.Modified, true, "ignored")]
    public void A_batch_plans_uploads_deletions_and_what_stays(string path, ChangeKind kind, bool mirror, string expected)
    {
        var root = Directory.CreateTempSubdirectory("calvanix-plan-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            foreach (var file in new[] { "a.txt", "a.swp", "sub/a.txt" }) File.WriteAllText(Path.Combine(root, file), "x");
            var profile = new SyncProfile { ConnectionId = Guid.NewGuid(), SiteId = Guid.NewGuid(), LocalFolder = root, RemotePath = "/www", MirrorDeletions = mirror };
            var known = new[] { "a.txt", "gone.txt" }.ToDictionary(p => p, p => new SyncFileState { RelativePath = p });

            var plan = PushPlanner.Plan([new PendingChange(path, kind, DateTimeOffset.UtcNow)], profile, new PathMap(profile),
                IgnoreRules.Load(root, true, []), known);

            // a.txt shows as a bare "upload" and other uploads show their path, so the backslash
            // case proves it was reported as sub/a.txt.
            var got = plan.Uploads.Select(u => u.RelativePath == "a.txt" ? "upload" : "upload " + u.RelativePath)
                .Concat(plan.Deletions.Select(_ => "delete")).Concat(plan.DeletionsNotMirrored.Select(_ => "not mirrored"))
                .Concat(plan.Ignored.Select(_ => "ignored"));
            // An empty expected string means every bucket stayed empty.
            Assert.Equal(expected, string.Join(",", got));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// Cases, in order: forcing skips all checks; a verified record with no server file passes; a
    /// server file with no record is ExistsOnServer; an unverified record is UnverifiedBaseline.
    /// With the same size, 1.9 seconds apart passes but 2.0 is ChangedOnServer. Size 4 against the
    /// recorded 3 is ChangedOnServer.
    /// </summary>
    [Theory]
    [InlineData(true, 3L, true, false, 0.0, null)]
    [InlineData(false, null, true, true, 0.0, null)]
    [InlineData(false, 3L, false, false, 0.0, ConflictReason.ExistsOnServer)]
    [InlineData(false, 3L, true, false, 0.0, ConflictReason.UnverifiedBaseline)]
    [InlineData(false, 3L, true, true, 1.9, null)]
    [InlineData(false, 3L, true, true, 2.0, ConflictReason.ChangedOnServer)]
    [InlineData(false, 4L, true, true, 0.0, ConflictReason.ChangedOnServer)]
    public void The_server_copy_holds_a_push_back_unless_it_is_the_one_recorded(
        bool forced, long? serverSize, bool recorded, bool verified, double secondsApart, ConflictReason? expected)
    {
        var synced = DateTimeOffset.UtcNow;
        // The recorded stamp is always 3 bytes at the sync time; each row varies only the server's
        // stamp against it.
        var state = recorded ? new SyncFileState { RelativePath = "a", RemoteSize = 3, RemoteModified = synced, Verified = verified } : null;
        var remote = serverSize is { } size ? new RemoteStamp(size, synced.AddSeconds(secondsApart)) : null;
        Assert.Equal(expected, Pusher.ConflictCheck(state, remote, forced));
    }
}

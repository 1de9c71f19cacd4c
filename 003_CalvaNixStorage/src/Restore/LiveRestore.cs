using System.Security.Cryptography;
using CalvaNix.Core.Paths;
using CalvaNix.Storage.History;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Storage.Restore;

/// <summary>
/// Putting restored files back where a program actually reads them. A whole mirrored root can be
/// restored in place, into its own live folder, instead of under a folder named for it.
/// </summary>
public static class LiveRestore
{
    /// <summary>How many hashes one <c>sha256sum</c> call asks for.</summary>
    public const int HashBatch = 100;

    /// <summary>The mapped root whose whole contents a selection of virtual paths asks for, or null — a
    /// file inside one mapping is not "the whole root", and neither is having reached the root by
    /// drilling down (the mirror copy of a source is not what the source contained).</summary>
    public static string? WholeRootOf(StagingPathMap map, SnapshotIndex index, IReadOnlyList<string> virtualPaths)
    {
        // Only a single selected path can be a whole root. Any other count, including zero, is not
        // one.
        if (virtualPaths.Count != 1)
        {
            return null;
        }

        var path = RemotePath.Normalize(virtualPaths[0]);
        if (map.IsRoot(path))
        {
            return path;
        }

        // The selection may be a mirror's outer folder, whose "files" child is the real mapped
        // root. It only counts when that child is both a directory in the snapshot and a mapped
        // root.
        var inner = RemotePath.Combine(path, "files");
        return index.IsDirectory(inner) && map.IsRoot(inner) ? inner : null;
    }

    /// <summary>
    /// Where a selection restores straight back to — the one live directory it all belongs in, or null
    /// for a selection that spans directories (or asks for the whole repository).
    /// </summary>
    public static string? LiveDirectoryFor(StagingPathMap map, IReadOnlyList<string> virtualPaths) =>
        LiveDirectoryFor(map, null, virtualPaths);

    /// <summary>
    /// Where a selection restores straight back to — the whole root's own folder when the selection is
    /// the whole root (its contents are <i>there</i>, not under a folder named for it), otherwise the
    /// one directory everything selected belongs in, or null.
    /// </summary>
    public static string? LiveDirectoryFor(
        StagingPathMap map, SnapshotIndex? index, IReadOnlyList<string> virtualPaths)
    {
        // A whole root restores into its own live folder, not into its parent.
        if (index is not null && WholeRootOf(map, index, virtualPaths) is { } root)
        {
            return map.ToLive(root);
        }

        var directories = virtualPaths
            .Select(p => RemotePath.GetParent(RemotePath.Normalize(p)))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Every selected path has to share one parent. If they span parents, or the selection is
        // empty, there is no single target.
        return directories.Count == 1 ? map.ToLive(directories[0]) : null;
    }

    /// <summary>
    /// Pull the selection out of the snapshot into a fresh local folder and fingerprint it — recording
    /// both the hashes and the sizes, since whichever the server can check is the strength of the
    /// verification afterwards.
    /// </summary>
    public static async Task<LiveRestorePlan?> PrepareAsync(
        RestoreService restore, SnapshotIndex index, StagingPathMap map,
        IReadOnlyList<string> virtualPaths, IProgress<string>? status, CancellationToken cancellationToken,
        string? liveDirectory = null)
    {
        var wholeRoot = WholeRootOf(map, index, virtualPaths);

        // An explicit live directory takes priority over the derived one. The staging step below
        // still uses the whole-root expansion either way.
        var target = liveDirectory ?? LiveDirectoryFor(map, index, virtualPaths);
        if (target is null)
        {
            return null;
        }

        // A synced restore asks for the root's own contents, whose mirrored children map back to local
        // names. Anywhere else, staging is an ordinary restore of the selection.
        var selection = wholeRoot is null
            ? virtualPaths
            : index.List(wholeRoot)
                .Where(e => !string.Equals(e.Name, ".bugout-mirror", StringComparison.Ordinal))
                .Select(e => RemotePath.Combine(wholeRoot, e.Name))
                .ToList();

        // A GUID-named folder keeps concurrent restores from sharing a staging area. Cleanup
        // removes it afterwards.
        var temp = Path.Combine(Path.GetTempPath(), "CalvaNix",
            "live-restore-" + Guid.NewGuid().ToString("N"));
        var restored = await restore.RestoreToFolderAsync(index, selection, temp, status, cancellationToken)
            .ConfigureAwait(false);

        var entries = new List<RemoteEntry>();
        // Only the top level is listed here, because these are the entries to upload. Fingerprint
        // walks the full tree separately.
        foreach (var path in Directory.EnumerateFileSystemEntries(temp))
        {
            var isDirectory = Directory.Exists(path);
            entries.Add(new RemoteEntry
            {
                Name = Path.GetFileName(path),
                FullPath = path,
                Kind = isDirectory ? EntryKind.Directory : EntryKind.File,
                Size = isDirectory ? 0 : new FileInfo(path).Length,
                Modified = File.GetLastWriteTimeUtc(path),
            });
        }

        status?.Report("Fingerprinting the files…");
        var files = await Task.Run(() => Fingerprint(temp, cancellationToken), cancellationToken)
            .ConfigureAwait(false);

        return new LiveRestorePlan(temp, entries, target, restored, files, wholeRoot);
    }

    /// <summary>Check what is on the server against what was uploaded: by hash where it will run one
    /// (<c>sha256sum</c>), by size everywhere else. Either way a difference is a problem, not a
    /// warning.</summary>
    public static async Task<LiveRestoreVerification> VerifyAsync(
        LiveRestorePlan plan, IRemoteExec? exec, IFileSystem fileSystem, CancellationToken cancellationToken = default)
    {
        // The trailing slash is trimmed so that joined paths have exactly one separator, and so
        // that the prefix test on returned paths lines up.
        var directory = plan.LiveDirectory.TrimEnd('/');

        if (exec is not null)
        {
            // Files still in this dictionary after every batch are the ones sha256sum never
            // reported, and they are listed as missing.
            var pending = plan.Files.ToDictionary(f => f.RelativePath, StringComparer.Ordinal);
            var problems = new List<string>();
            var verified = 0;
            var hashed = true;

            // Files are hashed in batches of HashBatch per call, so 250 files take three calls:
            // 100, 100 and 50.
            foreach (var batch in plan.Files.Chunk(HashBatch))
            {
                // The "--" stops a file name that begins with "-" from being read as an option.
                var remote = await exec
                    .RunTextAsync(ShellQuote.Command(
                        "sha256sum",
                        new[] { "--" }.Concat(batch.Select(f => directory + "/" + f.RelativePath)).ToArray()),
                    null, cancellationToken)
                    .ConfigureAwait(false);
                // A failed call only drops to the size check when no batch has matched anything
                // yet. Once some hashes are in, later failures fall through, and their files stay
                // pending and count as missing.
                if (!remote.Succeeded)
                {
                    // Nothing answered (the host does not have it, the lines did not run): the files are
                    // still where they were uploaded, so the size check below is the verification.
                    if (pending.Count == plan.Files.Count)
                    {
                        hashed = false;
                        break;
                    }
                }

                // Each output line is "<hash> <path>", or "<hash> *<path>" in binary mode. Lines
                // with no space, or whose path is not in the plan, are skipped.
                foreach (var line in remote.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var separator = line.IndexOf(' ', StringComparison.Ordinal);
                    if (separator <= 0)
                    {
                        continue;
                    }

                    var hash = line[..separator].Trim();
                    var path = line[(separator + 1)..].TrimStart(' ', '*');
                    // sha256sum echoes the path it was given, so the live directory prefix is
                    // stripped to recover the key the file was recorded under. For example,
                    // "/srv/app/conf/a.json" under "/srv/app" becomes "conf/a.json".
                    var relative = path.StartsWith(directory + "/", StringComparison.Ordinal)
                        ? path[(directory.Length + 1)..]
                        : path;
                    // Removing the entry makes a path that is reported twice count only once.
                    if (!pending.Remove(relative, out var file))
                    {
                        continue;
                    }

                    // Fingerprint stores lowercase hex. The comparison ignores case so that
                    // uppercase output still matches.
                    if (string.Equals(file.Sha256, hash, StringComparison.OrdinalIgnoreCase))
                    {
                        verified++;
                    }
                    else
                    {
                        problems.Add(relative + ": the copy on the server differs from the snapshot");
                    }
                }
            }

            // The hash path only returns when hashing was not abandoned. Otherwise the size check
            // below runs on every file, whatever the partial batches found.
            if (hashed)
            {
                problems.AddRange(pending.Keys.Select(missing =>
                    missing + ": not found on the server after the upload"));
                return new LiveRestoreVerification(plan.Files.Count, verified, "sha256", problems);
            }
        }

        var bySize = new List<string>();
        var sized = 0;
        foreach (var file in plan.Files)
        {
            var onServer = await fileSystem
                .StatAsync(directory + "/" + file.RelativePath, cancellationToken)
                .ConfigureAwait(false);
            if (onServer is null)
            {
                bySize.Add(file.RelativePath + ": not found on the server after the upload");
            }
            else if (onServer.Size != file.Size)
            {
                bySize.Add($"{file.RelativePath}: {onServer.Size} bytes on the server, the snapshot has {file.Size}");
            }
            else
            {
                sized++;
            }
        }

        return new LiveRestoreVerification(plan.Files.Count, sized, "size", bySize);
    }

    /// <summary>Remove the staging folder, ignoring any failure to do so.</summary>
    public static void Cleanup(LiveRestorePlan plan)
    {
        // Only IO and access errors are swallowed. Any other exception still propagates.
        try
        {
            if (Directory.Exists(plan.TempFolder))
            {
                Directory.Delete(plan.TempFolder, recursive: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Relative paths use '/' so they can be joined onto the server's live directory and compared
    /// with sha256sum output.
    /// </summary>
    internal static IReadOnlyList<LiveRestoreFile> Fingerprint(string folder, CancellationToken cancellationToken)
    {
        var result = new List<LiveRestoreFile>();
        foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var stream = File.OpenRead(path);
            // Lowercase hex, the same form sha256sum prints.
            var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            result.Add(new LiveRestoreFile(
                Path.GetRelativePath(folder, path).Replace('\\', '/'),
                stream.Length,
                hash));
        }

        return result;
    }
}

/// <summary>
/// The outcome of a restore: how many files and bytes were written, where to, any warnings, and how
/// long it took.
/// </summary>
public sealed record RestoreResult(
    int Files,
    long Bytes,
    string Target,
    IReadOnlyList<string> Warnings,
    TimeSpan Elapsed = default);

using System.Globalization;
using System.Text;
using CalvaNix.Core.Model;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Core.Paths;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Engine.Pull;

/// <summary>Walks a remote tree over the file-transfer connection and mirrors it under a local root. Each
/// file is checked on its own.</summary>
public sealed class SftpTreePuller
{
    private const int CopyBufferSize = 1024 * 1024;

    private readonly ILogger<SftpTreePuller> _logger;

    public SftpTreePuller(ILogger<SftpTreePuller> logger)
    {
        _logger = logger;
    }

    /// <summary>Mirrors <paramref name="site"/>'s root into <paramref name="localRoot"/> and writes a manifest
    /// of each file's length and relative path to <paramref name="manifestPath"/>.</summary>
    public async Task<PullResult> PullSiteAsync(
        IFileSystem fileSystem,
        Site site,
        string localRoot,
        string manifestPath,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        // Exclusions are matched against full remote directory paths; an excluded directory is
        // neither created nor descended.
        IReadOnlyList<string> patterns = ExcludeRules.SiteDirectoryPatterns(site);
        List<string> warnings = [];
        int files = 0;
        long bytes = 0;

        Directory.CreateDirectory(localRoot);

        await using var manifest = new StreamWriter(manifestPath, append: false, new UTF8Encoding(false)) { NewLine = "\n" };

        // An explicit stack, so nothing depends on recursion depth.
        var pending = new Stack<(string Remote, string Local)>();
        // Each stack entry pairs a remote directory with the local directory that mirrors it.
        pending.Push((site.RootPath, localRoot));

        while (pending.Count > 0)
        {
            (string remoteDir, string localDir) = pending.Pop();

            IReadOnlyList<RemoteEntry> entries;
            try
            {
                entries = await fileSystem.ListAsync(remoteDir, cancellationToken).ConfigureAwait(false);
            }
            catch (PermissionDeniedException ex)
            {
                // A directory the account cannot read is not fatal to the whole backup — record it and go
                // on. Any other failure propagates to the job.
                warnings.Add($"Skipped {remoteDir}: {ex.Message}");
                continue;
            }

            // Entries are handled in ordinal name order so the manifest comes out in the same
            // order on every run.
            foreach (RemoteEntry entry in entries.OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The remote name is mapped as the mirror maps it, so the manifest's remote path
                // finds the file again (ArchiveVerifier.VerifyTree).
                string localPath = Path.Combine(localDir, MirrorPaths.LocalRelative(entry.Name));

                switch (entry.Kind)
                {
                    case EntryKind.Directory:
                        // A directory that matches a pattern is skipped together with everything
                        // under it.
                        if (!IsExcluded(entry.FullPath, patterns))
                        {
                            Directory.CreateDirectory(localPath);
                            pending.Push((entry.FullPath, localPath));
                        }
                        break;

                    case EntryKind.File:
                        // The partial is truncated by FileMode.Create, so a leftover from an
                        // earlier run is overwritten.
                        string partial = OutputLayout.PartialPath(localPath);
                        try
                        {
                            await using (var local = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferSize, useAsync: true))
                            {
                                await fileSystem.DownloadAsync(entry.FullPath, local, null, cancellationToken).ConfigureAwait(false);
                            }

                            // Only a complete file takes the real name, so a cancelled or dropped download
                            // never leaves a truncated file wearing the site's file name.
                            File.Move(partial, localPath, overwrite: true);
                        }
                        catch (TransportException ex) when (ex is PermissionDeniedException or RemotePathNotFoundException)
                        {
                            // A file the account cannot read — or one that disappeared between the listing
                            // and the download — must not stop the rest of this site. Anything else,
                            // including a dropped connection, propagates.
                            warnings.Add($"Skipped {entry.FullPath}: {ex.Message}");
                            // The partial is removed before the next entry, so a skipped file
                            // leaves neither the real name nor a partial, unless the delete itself
                            // fails.
                            TryDelete(partial);
                            continue;
                        }

                        // Length is measured on the local copy once it carries its real name.
                        long length = new FileInfo(localPath).Length;
                        files++;
                        bytes += length;
                        progress?.Report(bytes);

                        // Manifest lines are "length<TAB>relative path", e.g.
                        // "2048\twp-config.php", with "\n" endings and no BOM.
                        await manifest.WriteLineAsync(
                            length.ToString(CultureInfo.InvariantCulture) + "\t" + RelativeTo(site.RootPath, entry.FullPath))
                            .ConfigureAwait(false);
                        break;
                }
            }
        }

        // The total line counts only the files that were written, not the ones skipped.
        await manifest.WriteLineAsync("total " + files.ToString(CultureInfo.InvariantCulture) + " files").ConfigureAwait(false);

        _logger.LogInformation(
            "Pulled {Files} file(s), {Bytes} bytes for {Site} over {Scheme}",
            files, bytes, site.Name, fileSystem.Scheme);

        return new PullResult(bytes, files, warnings);
    }

    internal static bool IsExcluded(string remoteDirectory, IReadOnlyList<string> patterns)
    {
        foreach (string pattern in patterns)
        {
            if (Glob(pattern, remoteDirectory))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Anchored glob: <c>*</c> is any run, <c>?</c> one character, everything else literal.</summary>
    internal static bool Glob(string pattern, string text)
    {
        // star holds the position of the last '*' and matched holds the text position it currently
        // absorbs up to, for backtracking.
        int p = 0, t = 0, star = -1, matched = 0;
        while (t < text.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == text[t]))
            {
                p++;
                t++;
            }
            else if (p < pattern.Length && pattern[p] == '*')
            {
                star = p++;
                matched = t;
            }
            else if (star >= 0)
            {
                // On a mismatch, the last '*' takes one more character and matching resumes just
                // after it.
                p = star + 1;
                t = ++matched;
            }
            else
            {
                return false;
            }
        }
        // Trailing stars match an empty remainder, so "a*" matches "a".
        while (p < pattern.Length && pattern[p] == '*')
        {
            p++;
        }
        return p == pattern.Length;
    }

    private static string RelativeTo(string root, string path)
    {
        // Paths outside the root are returned unchanged, and the root itself also comes back as
        // given; a root of "/" or with a trailing slash takes its slash once.
        string prefix = root.TrimEnd('/') + '/';
        return path.StartsWith(prefix, StringComparison.Ordinal) ? path[prefix.Length..] : path;
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // Leaving a partial behind is preferable to overwriting the failure that caused the cleanup.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

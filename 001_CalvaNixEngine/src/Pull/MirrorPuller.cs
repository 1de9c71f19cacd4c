using System.Linq;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Text;
using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Engine.Common;
using CalvaNix.Engine.RemoteScripts;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Engine.Pull;

/// <summary>
/// Keeps a local folder an exact copy of a folder on the server - fetches what is new or changed,
/// leaves what is unchanged, deletes what the server no longer has.
/// A mirror folder is owned by BugOut; everything removed on the server is removed here too, so a
/// mirror may never be pointed at a folder anyone keeps work in.
/// </summary>
public sealed class MirrorPuller
{
    /// <summary>Buffer of the local pipe under the streamed tar/gzip channel, so the remote producer and
    /// the local extraction can each run at their own pace.</summary>
    private const int PipeBuffer = 4 * 1024 * 1024;

    /// <summary>
    /// Runs with the remote root as $1. pipefail lets a tar failure reach the exit code even though
    /// gzip runs last. --no-recursion means only the listed paths are sent, never whole
    /// directories. -T - reads the NUL-separated list from stdin.
    /// </summary>
    private const string StreamScript = "set -o pipefail; cd \"$1\" && tar -cf - --null --no-recursion --ignore-failed-read -T - | gzip -1";

    private readonly ILogger<MirrorPuller> _logger;

    public MirrorPuller(ILogger<MirrorPuller> logger)
    {
        _logger = logger;
    }

    /// <summary>The server's listing alone.</summary>
    public async Task<Manifest> ListAsync(IRemoteExec exec, string remoteRoot, IReadOnlyList<string> excludePatterns, CancellationToken cancellationToken)
        => (await ListWithWarningsAsync(exec, remoteRoot, excludePatterns, cancellationToken).ConfigureAwait(false)).Manifest;

    /// <summary>
    /// Exit 1 from the listing script is kept as a warning and the listing is still used. Any other
    /// non-zero exit aborts the run before anything local is touched.
    /// </summary>
    private static async Task<(Manifest Manifest, List<string> Warnings)> ListWithWarningsAsync(
        IRemoteExec exec, string remoteRoot, IReadOnlyList<string> excludePatterns, CancellationToken cancellationToken)
    {
        using var output = new MemoryStream();
        using var script = Scripts.Open("list.sh");
        var result = await exec.RunAsync(
            Scripts.CommandLine(new[] { remoteRoot }.Concat(excludePatterns).ToArray()),
            script, output, cancellationToken).ConfigureAwait(false);

        var warnings = new List<string>();
        switch (result.ExitCode)
        {
            case 0: break;
            case 1:
                warnings.Add("listing: " + Tail(result.StandardError));
                break;
            default:
                throw PullException.From("Server listing failed", result.ExitCode, result.StandardError);
        }

        // GetBuffer is sliced to Length because the buffer can be longer than the data written to
        // it.
        var manifest = Manifest.Parse(output.GetBuffer().AsSpan(0, (int)output.Length));
        warnings.AddRange(manifest.Warnings);
        return (manifest, warnings);
    }

    /// <summary>Brings localRoot into agreement with the server and saves the server's listing as the
    /// manifest for the next run. Deleting local extras, not only fetching, is what makes the mirror
    /// exact.</summary>
    public async Task<MirrorResult> PullAsync(
        IRemoteExec exec, string remoteRoot, IReadOnlyList<string> excludePatterns,
        string localRoot, string? manifestSavePath, int tolerance,
        IProgress<long> progress,
        CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        // This runs before any listing or deletion, so a folder that is not ours is refused before
        // anything in it can be removed.
        ClaimMirrorFolder(localRoot);

        // Whatever a killed prior run left behind must not be mistaken for current content or linger.
        TarExtractor.DeletePartials(localRoot);

        var (manifest, warnings) = await ListWithWarningsAsync(exec, remoteRoot, excludePatterns, cancellationToken).ConfigureAwait(false);
        var plan = Plan(manifest, localRoot);
        _logger.LogInformation("{Root}: {Listed} files listed, {Fetch} to fetch, {Extras} to delete, {Unchanged} unchanged",
            remoteRoot, manifest.Entries.Count, plan.Fetch.Count, plan.Extras.Count, plan.Unchanged);

        long wire = 0, unpacked = 0;
        if (plan.Fetch.Count > 0)
        {
            // Only fetched files get a modification time from here. The lookup returns null for
            // any other path that turns up in the stream.
            var mtimes = plan.Fetch.ToDictionary(e => e.Path, e => e.Mtime, StringComparer.Ordinal);
            var (stream, extract) = await StreamAsync(exec, remoteRoot, plan.Fetch, localRoot,
                p => mtimes.TryGetValue(p, out var t) ? t : null, progress, cancellationToken).ConfigureAwait(false);
            wire = stream;
            unpacked = extract.Bytes;
            warnings.AddRange(extract.Warnings);
        }

        // Extras are deleted only after the fetch succeeds. A failed stream throws first and
        // leaves the local files in place.
        var deleted = DeleteExtras(localRoot, plan.Extras);
        var adjusted = manifest.Entries.Count(e => MirrorPaths.IsRenamed(e.Path));
        if (adjusted > 0)
            warnings.Add($"{adjusted} file name(s) adjusted for Windows (characters not allowed in a file name)");

        // The listing is saved before verification, so it is written even when verification fails.
        if (manifestSavePath is not null)
            manifest.Save(manifestSavePath);

        var verification = Verify(manifest, localRoot, tolerance);
        _logger.LogInformation("{Root}: fetched {Fetched}, deleted {Deleted}, {Bytes} bytes on the wire; {Verification}",
            remoteRoot, plan.Fetch.Count, deleted, wire, verification.Summary);

        return new MirrorResult(manifest.Entries.Count, plan.Fetch.Count, deleted, plan.Unchanged,
            wire, unpacked, verification, warnings, watch.Elapsed);
    }

    internal static MirrorPlan Plan(Manifest manifest, string localRoot)
    {
        var wanted = new List<ManifestEntry>();
        long unchanged = 0;
        // Keys are the adjusted local names, compared case-insensitively like Windows paths.
        // Keeping the marker here stops it from ever being listed as an extra.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".bugout-mirror" };
        foreach (var entry in manifest.Entries)
        {
            var local = MirrorPaths.LocalRelative(entry.Path);
            keep.Add(local);

            var onDisk = new FileInfo(Path.Combine(localRoot, local));
            // A file that is missing, a different size, or a different whole-second mtime is
            // fetched. For example, a local 1700000000 against a listed 1700000001 means fetch.
            if (onDisk.Exists && onDisk.Length == entry.Size)
            {
                // Same size and same modification time to the second: the file is taken as unchanged.
                var mtime = new DateTimeOffset(onDisk.LastWriteTimeUtc).ToUnixTimeSeconds();
                if (mtime == entry.Mtime) { unchanged++; continue; }
            }
            wanted.Add(entry);
        }

        // Files here that the server no longer has; the mirror marker is kept.
        var extras = new List<string>();
        if (Directory.Exists(localRoot))
            foreach (var path in Directory.EnumerateFiles(localRoot, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(localRoot, path);
                if (!keep.Contains(relative)) extras.Add(relative);
            }

        return new MirrorPlan(wanted, unchanged, extras);
    }

    /// <summary>Exact, within tolerance, or over it - judged on presence and size of every listed file.</summary>
    public static VerificationResult Verify(Manifest manifest, string localRoot, int tolerance)
    {
        int missing = 0, wrongSize = 0;
        var details = new List<string>();
        foreach (var entry in manifest.Entries)
        {
            var onDisk = new FileInfo(MirrorPaths.ToLocal(localRoot, entry.Path));
            // Only the first three problems are kept as examples; the counts cover all of them.
            if (!onDisk.Exists) { missing++; if (details.Count < 3) details.Add(entry.Path + " missing"); }
            else if (onDisk.Length != entry.Size) { wrongSize++; if (details.Count < 3) details.Add($"{entry.Path} {onDisk.Length}/{entry.Size} bytes"); }
        }

        var expected = manifest.Entries.Count;
        var problems = missing + wrongSize;
        if (problems == 0)
            return new VerificationResult(VerificationStatus.Ok, $"files {expected}/{expected} match the server listing", expected, expected);

        // Gives "2 missing", "1 wrong size" or "2 missing, 1 wrong size", with no separator left
        // dangling when one count is zero.
        var broken = (missing > 0 ? $"{missing} missing" : "") + (missing > 0 && wrongSize > 0 ? ", " : "") +
                     (wrongSize > 0 ? $"{wrongSize} wrong size" : "");
        var found = $"{broken}: {string.Join("; ", details)}";

        // tolerance counts problem files, missing plus wrong size. With tolerance 0, any single
        // problem fails the run.
        return problems <= tolerance
            ? new VerificationResult(VerificationStatus.OkApprox, $"files {expected - problems}/{expected} (within {tolerance}; {found})", expected, expected - problems)
            : new VerificationResult(VerificationStatus.Problem, $"files {expected - problems}/{expected} ({found})", expected, expected - problems);
    }

    /// <summary>
    /// One remote tar | gzip over the channel: the selected file list goes down stdin, NUL-terminated,
    /// and the compressed stream comes back through a local pipe that a second thread decompresses and
    /// extracts from while it is written.
    /// </summary>
    private async Task<(long Wire, ExtractResult Extract)> StreamAsync(
        IRemoteExec exec, string remoteRoot, IReadOnlyList<ManifestEntry> files, string localRoot,
        Func<string, long?> mtimeFor, IProgress<long> progress, CancellationToken cancellationToken)
    {
        var names = new StringBuilder();
        foreach (var file in files) names.Append(file.Path).Append('\0');
        using var input = new MemoryStream(Encoding.UTF8.GetBytes(names.ToString()), false);
        // The pipe is not inheritable. Disposing the server end is what tells the reader the
        // stream has ended.
        var pipe = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.None, PipeBuffer);
        var client = new AnonymousPipeClientStream(PipeDirection.In, pipe.ClientSafePipeHandle);
        // The extraction runs on its own thread at the same time as RunAsync, because the pipe
        // buffer fills up and would block the writer if nobody were reading. It is not given the
        // token, so it always runs until the write end is closed.
        var extracting = Task.Run(() =>
        {
            using var _ = client;
            using var gunzip = new GZipStream(client, CompressionMode.Decompress);
            var result = TarExtractor.Extract(gunzip, localRoot, mtimeFor, cancellationToken);

            // Drain the rest of the channel so the remote pipeline runs to its end.
            gunzip.CopyTo(Stream.Null);
            return result;
        }, CancellationToken.None);

        var writer = new CountingStream(pipe, progress);
        ExecResult? exit = null;
        Exception? execError = null;
        try
        {
            try
            {
                exit = await exec.RunAsync(ShellQuote.Command("bash -c", new[] { StreamScript, "bash", remoteRoot }),
                    input, writer, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException) { execError = exception; }
        }
        finally
        {
            // Closing the write end is the one thing that ends the decompressor and with it the extraction.
            await pipe.DisposeAsync().ConfigureAwait(false);
        }

        ExtractResult? extracted = null;
        Exception? readError = null;
        try { extracted = await extracting.ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { readError = exception; }

        // The order of these checks decides which failure is reported. Cancellation comes first,
        // then transport errors rethrown with their original stack, then local write errors, then
        // other exec errors. Every path clears partial files first.
        if (execError is OperationCanceledException || cancellationToken.IsCancellationRequested)
        {
            TarExtractor.DeletePartials(localRoot);
            throw new OperationCanceledException(cancellationToken);
        }
        if (execError is TransportException) { TarExtractor.DeletePartials(localRoot); ExceptionDispatchInfo.Capture(execError).Throw(); }
        if (readError is not null) { TarExtractor.DeletePartials(localRoot); throw new PullException("Writing the stream into the mirror failed: " + readError.Message, null, ""); }
        if (execError is not null) { TarExtractor.DeletePartials(localRoot); throw new PullException("The file stream failed: " + execError.Message, null, ""); }

        // This reads the tar exit code and stderr. Its warnings go in front of the extraction's
        // warnings.
        var pulled = TarStreamPuller.Interpret("File stream", exit!, writer.BytesWritten, null);

        return (writer.BytesWritten, extracted! with { Warnings = [.. pulled.Warnings, .. extracted!.Warnings] });
    }

    /// <summary>
    /// Makes the destination a folder this copier may own. A folder already carrying the marker, or one
    /// newly created, is ours; a folder that already has content without one is somebody's work and is
    /// refused.
    /// </summary>
    internal static void ClaimMirrorFolder(string localRoot)
    {
        var marker = Path.Combine(localRoot, ".bugout-mirror");
        if (Directory.Exists(localRoot))
        {
            if (File.Exists(marker)) return;
            // Any entry at all, whether file or folder, hidden or not, counts as content and
            // causes a refusal.
            if (Directory.EnumerateFileSystemEntries(localRoot).Any())
                throw new PullException($"{localRoot} is not empty and is not a BugOut mirror folder; refusing to mirror into it.", null, "");
        }

        Directory.CreateDirectory(localRoot);
        File.WriteAllText(marker, "This folder is a BugOut Backup staging mirror. Files not on the server are removed on every run.\n");
        // The marker is hidden but not read-only. DeleteExtras resets attributes anyway before
        // deleting.
        File.SetAttributes(marker, FileAttributes.Hidden);
    }

    /// <summary>Removes what the server no longer has, including parent directories left empty.</summary>
    private static int DeleteExtras(string localRoot, IReadOnlyList<string> extras)
    {
        int deleted = 0;
        foreach (var relative in extras)
        {
            var path = Path.Combine(localRoot, relative);
            // The attributes are cleared first because a read-only file would make the delete
            // throw.
            try { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); deleted++; }
            catch (IOException) { }            // a file Windows refuses is left for the next run
            catch (UnauthorizedAccessException) { }
        }

        if (deleted > 0) RemoveEmptyDirectories(localRoot, localRoot);
        return deleted;
    }

    /// <summary>
    /// Returns true only if the directory and everything below it ended up empty. A child that
    /// cannot be removed keeps all of its parents too. The root itself is never deleted.
    /// </summary>
    private static bool RemoveEmptyDirectories(string root, string directory)
    {
        bool removed = true;
        foreach (var child in Directory.EnumerateDirectories(directory))
            if (!RemoveEmptyDirectories(root, child)) removed = false;

        if (Directory.EnumerateFiles(directory).Any()) removed = false;
        // The comparison ignores case to match Windows paths.
        if (removed && !string.Equals(directory, root, StringComparison.OrdinalIgnoreCase))
        {
            try { Directory.Delete(directory); }
            catch (IOException) { return false; }
        }

        return removed;
    }

    private static string Tail(string stderr)
    {
        var lines = stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Length == 0 ? "no error output" : string.Join(" | ", lines.TakeLast(3));
    }
}

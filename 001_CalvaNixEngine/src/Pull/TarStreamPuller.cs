using System.Globalization;
using CalvaNix.Core.Model;
using CalvaNix.Engine.Common;
using CalvaNix.Engine.RemoteScripts;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Engine.Pull;

/// <summary>Pulls a file tree as a single streamed tar: one remote command, one stream, nothing spooled on
/// the server. Used where entries are many and small (VPS/full-system captures), where per-file transfer
/// framing is the wrong tool.</summary>
public sealed class TarStreamPuller
{
    private readonly ILogger<TarStreamPuller> _logger;

    public TarStreamPuller(ILogger<TarStreamPuller> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Exit 0 is success, exit 1 is kept with a warning, and any other code throws; the byte count
    /// is whatever reached the destination.
    /// </summary>
    internal static PullResult Interpret(string what, ExecResult result, long bytes, int? expectedFiles)
    {
        List<string> warnings = [];
        string stderr = result.StandardError.Trim();

        switch (result.ExitCode)
        {
            case 0:
                break;
            case 1:
                // tar's "files changed while being read" — the archive itself is still intact.
                warnings.Add($"{what}: tar reported changes while reading (exit 1): {Tail(stderr)}");
                break;
            default:
                throw PullException.From($"{what} failed", result.ExitCode, result.StandardError);
        }

        // A successful run that still wrote to stderr is surfaced as a warning.
        if (result.ExitCode == 0 && stderr.Length > 0)
            warnings.Add($"{what}: {Tail(stderr)}");

        return new PullResult(bytes, expectedFiles, warnings);
    }

    private static string Tail(string stderr)
    {
        // Only the last three non-empty lines are kept, joined with " | ", so a long tar error
        // stays short in the warning.
        string[] lines = stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Length == 0 ? "no error output" : string.Join(" | ", lines.TakeLast(3));
    }

    /// <summary>How many regular files the server will archive, counted on the server's own
    /// filesystem.</summary>
    public async Task<int> CountRootFilesAsync(IRemoteExec exec, IReadOnlyList<string> findPaths, CancellationToken cancellationToken)
    {
        // The first argument "/" comes before the find paths; the script's output must be one
        // invariant-culture integer.
        ExecTextResult result = await exec.RunTextAsync(
            Scripts.CommandLine(["/", .. findPaths]),
            Scripts.Get("vps-count.sh"),
            cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            throw PullException.From("Server file count failed", result.ExitCode, result.StandardError);
        }
        // Output that is not an integer, including empty output, fails the count and never yields
        // zero.
        if (!int.TryParse(result.StandardOutput.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
        {
            throw new PullException($"Server file count returned '{result.StandardOutput.Trim()}'.", result.ExitCode, result.StandardError);
        }
        return count;
    }

    public async Task<PullResult> PullRootFileSystemAsync(
        IRemoteExec exec,
        Server server,
        int? expectedFiles,
        Stream destination,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        // The counting wrapper measures the bytes that arrive and reports progress as they stream
        // in.
        var counting = new CountingStream(destination, progress);
        using Stream script = Scripts.Open("vps-fs.sh");

        ExecResult result = await exec.RunAsync(
            Scripts.CommandLine(["/", .. ExcludeRules.RootTarPaths(server)]),
            script,
            counting,
            cancellationToken).ConfigureAwait(false);

        // The stream is flushed before the result is interpreted, so a caller that reads the
        // destination next sees every byte.
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        var pull = Interpret("Root file-system archive", result, counting.BytesWritten, expectedFiles);
        _logger.LogInformation("Root file-system archive: {Bytes} bytes on the wire, {Warnings} warning(s)", pull.Bytes, pull.Warnings.Count);
        return pull;
    }
}

using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Storage.Restic;

/// <summary>The secrets one restic call needs, handed over in its environment and never on its command line.</summary>
/// <param name="FromPassphrase">The source repository's passphrase, for <c>copy</c> and <c>init --from-repo</c>.</param>
public sealed record ResticEnvironment(string Passphrase, string? FromPassphrase);

/// <summary>What <c>restic stats --mode</c> counts.</summary>
public enum StatsMode { RestoreSize, RawData }

/// <summary>
/// Starts restic and hands back what it said. A non-zero exit is an answer, not an error: the
/// caller reads the exit code (10 no repository, 11 locked, 12 wrong passphrase, 3 partial backup)
/// and decides, so nothing here throws on one.
/// </summary>
public sealed class ResticRunner
{
    private readonly ResticLocator _locator;
    private readonly ILogger<ResticRunner> _logger;
    private readonly string? _cacheDir;

    public ResticRunner(ResticLocator locator, ILogger<ResticRunner> logger, string? cacheDir = null)
    {
        _locator = locator;
        _logger = logger;
        _cacheDir = cacheDir;
    }

    /// <summary>Runs restic to the end and keeps both of its outputs as text.</summary>
    public Task<ResticResult> RunAsync(IReadOnlyList<string> arguments, ResticEnvironment environment,
        CancellationToken cancellationToken)
    {
        var output = new StringBuilder();
        return RunCoreAsync(arguments, environment, null, false,
            stdout => ReadLinesAsync(stdout, line => output.Append(line).Append('\n'), cancellationToken),
            () => output.ToString(), cancellationToken);
    }

    /// <summary>
    /// Runs restic and hands each line of standard output to <paramref name="onStdoutLine"/> as it
    /// comes, so a listing of millions of nodes is never held as one string. Standard error is kept.
    /// </summary>
    /// <param name="standardInput">Copied to restic's standard input, then closed (stdin backups).</param>
    /// <param name="progress">
    /// True for the commands that report progress (backup, restore): their status lines are asked for
    /// once a second instead of restic's sixty.
    /// </param>
    public Task<ResticResult> RunLinesAsync(IReadOnlyList<string> arguments, ResticEnvironment environment,
        Stream? standardInput, Action<string> onStdoutLine, CancellationToken cancellationToken, bool progress)
        => RunCoreAsync(arguments, environment, standardInput, progress,
            stdout => ReadLinesAsync(stdout, onStdoutLine, cancellationToken), () => string.Empty, cancellationToken);

    /// <summary>Runs restic and copies its standard output byte for byte (<c>dump</c>).</summary>
    public Task<ResticResult> RunStreamingAsync(IReadOnlyList<string> arguments, ResticEnvironment environment,
        Stream? standardInput, Stream standardOutput, CancellationToken cancellationToken)
        => RunCoreAsync(arguments, environment, standardInput, false,
            stdout => stdout.BaseStream.CopyToAsync(standardOutput, cancellationToken), () => string.Empty, cancellationToken);

    private static async Task ReadLinesAsync(StreamReader reader, Action<string> onLine, CancellationToken cancellationToken)
    {
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            onLine(line);
        }
    }

    private async Task<ResticResult> RunCoreAsync(IReadOnlyList<string> arguments, ResticEnvironment environment,
        Stream? standardInput, bool progress, Func<StreamReader, Task> readStdout, Func<string> stdoutText,
        CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(_locator.Path)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        start.Environment["RESTIC_PASSWORD"] = environment.Passphrase;
        if (environment.FromPassphrase is not null)
        {
            start.Environment["RESTIC_FROM_PASSWORD"] = environment.FromPassphrase;
        }
        if (_cacheDir is not null)
        {
            start.Environment["RESTIC_CACHE_DIR"] = _cacheDir;
        }
        if (progress)
        {
            start.Environment["RESTIC_PROGRESS_FPS"] = "1";
        }

        // The arguments carry paths and tags, never a secret, so they can be logged whole.
        _logger.LogDebug("restic {Arguments}", string.Join(' ', arguments));

        Process? started;
        try
        {
            started = Process.Start(start);
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // Found once, gone (or not runnable) now: the same failure as not found at all.
            throw new ResticNotFoundException($"restic could not be started from {_locator.Path}: {exception.Message}");
        }
        using var process = started ?? throw new ResticNotFoundException($"restic could not be started from {_locator.Path}.");
        try
        {
            var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
            var stdout = readStdout(process.StandardOutput);

            try
            {
                if (standardInput is not null)
                {
                    await standardInput.CopyToAsync(process.StandardInput.BaseStream, cancellationToken).ConfigureAwait(false);
                }
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // restic stopped reading (a wrong passphrase, a missing repository): its exit code
                // and standard error below say why.
            }

            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

            if (process.ExitCode != 0)
            {
                _logger.LogDebug("restic exited {Code}: {Error}", process.ExitCode, ResticException.Tail(stderr.Result));
            }

            return new ResticResult(process.ExitCode, stdoutText(), stderr.Result);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run must not leave restic holding the repository lock.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
    }
}

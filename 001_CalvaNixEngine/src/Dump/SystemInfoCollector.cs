using CalvaNix.Core.Model;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Engine.Dump;

/// <summary>
/// Collects vps.sysinfo.txt (SPEC.md §11.1), streamed from one embedded script.
/// Best effort.
/// </summary>
public sealed class SystemInfoCollector
{
    /// <summary>Runs vps-sysinfo.sh.</summary>
    public async Task<DumpResult> CollectAsync(
        IRemoteExec exec,
        Stream destination,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        // A non-zero exit is tolerated; only a complete miss is a failure.
        var info = await RemoteScriptRunner.StreamAsync(exec, "vps-sysinfo.sh", Array.Empty<string>(), destination, progress, cancellationToken)
            .ConfigureAwait(false);
        // Partial output counts as success: the call fails only when the exit is non-zero and
        // nothing was written; a null exit code counts as success.
        if (info.Result.ExitCode is not (null or 0) && info.BytesWritten == 0)
            throw DumpException.From("System info collection failed", info.Result.ExitCode, info.Result.StandardError);

        return new DumpResult(DumpRung.SshExec, "sh", info.BytesWritten, null, Array.Empty<string>());
    }
}

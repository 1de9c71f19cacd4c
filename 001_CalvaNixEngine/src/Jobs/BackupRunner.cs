using System.IO.Compression;
using System.Threading.Channels;
using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Engine.Common;
using CalvaNix.Engine.Dump;
using CalvaNix.Engine.Pull;
using CalvaNix.Engine.Verify;
using CalvaNix.Transport;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Engine.Jobs;

/// <summary>
/// Runs a plan into the run its caller opened: first the items that copy something into staging,
/// each checked by its verifier, over connections of the run's own; then the follow-on stages;
/// then the verify report. A lost connection is reopened by the <see cref="RetryPolicy"/>; a
/// refused login, a changed host key or a full disk ends the run at once.
/// </summary>
public sealed class BackupRunner(
    IConnectionFactory connections,
    DumpLadder ladder,
    SshDumpRung sshDump,
    PostgresDumper postgres,
    SystemInfoCollector systemInfo,
    TarStreamPuller tarStream,
    MirrorPuller mirror,
    SftpTreePuller sftpTree,
    RetryPolicy retry,
    IEnumerable<IRunStage> stages,
    ILogger<BackupRunner> logger) : IBackupRunner
{
    /// <summary>What one copy item produced, before it is written into the run state.</summary>
    private sealed record Copied(VerificationResult Verification, long Bytes, IReadOnlyList<string> Warnings, DumpRung Rung = DumpRung.None);

    public event EventHandler<BackupRunState>? StateChanged;

    public event EventHandler<ItemProgress>? Progress;

    public async Task<BackupRunState> RunAsync(BackupPlan plan, BackupRun run, int siteParallelism, CancellationToken cancellationToken)
    {
        EventHandler<BackupRunState> relay = (_, state) => StateChanged?.Invoke(this, state);
        run.Changed += relay;
        // One session per lane: a shell runs one command at a time, so sites side by side need
        // connections of their own.
        var lanes = Math.Max(1, siteParallelism);
        var sessions = Channel.CreateUnbounded<RunSession>();
        for (var i = 0; i < lanes; i++)
            sessions.Writer.TryWrite(new RunSession(connections, plan.Profile, needFileSystem: !CanStreamTar(plan.Profile)));

        try
        {
            run.Update(s => s with
            {
                Status = RunStatus.Running, Failure = RunFailure.None, FailureMessage = null,
                StartedAt = s.StartedAt == default ? DateTimeOffset.UtcNow : s.StartedAt,
            });
            run.Log.Write($"START {plan.Name}: {plan.Items.Count} items, {lanes} at a time{(run.Resumed ? ", resumed" : "")}");
            var pruned = StagingPruner.Prune(plan.StagingRoot, BackupPlanner.ExpectedStagingEntries(plan, run.State));
            if (pruned.Deleted > 0) run.Log.Write("PRUNED " + string.Join(", ", pruned.Removed));

            // Consecutive items of one kind form a batch (every site's databases, then every
            // site's files...), so the plan's order holds between kinds while sites go side by side.
            var batches = new List<List<PlannedItem>>();
            foreach (var item in plan.Items.Where(i => i.State.OutputPath.Length > 0 && ToRun(run, i)))
            {
                if (batches.Count > 0 && batches[^1][0].Kind == item.Kind) batches[^1].Add(item);
                else batches.Add([item]);
            }
            foreach (var batch in batches)
            {
                // Without a dump tool on the host, a site's database goes through an SSH tunnel, a
                // connection beyond the lane's own: one lane at a time, the others closed and each
                // closed again after its item, keeps the run within the host's connection slots.
                var width = batch.Any(i => i.Database?.Access == DatabaseAccessKind.ConfigFile) && plan.Profile.Capabilities?.CanDumpMariaDb != true ? 1 : lanes;
                for (var i = width; i < lanes && sessions.Reader.TryRead(out var idle); i++)
                {
                    await idle.ResetAsync().ConfigureAwait(false);
                    sessions.Writer.TryWrite(idle);
                }
                await Parallel.ForEachAsync(batch, new ParallelOptions { MaxDegreeOfParallelism = width, CancellationToken = cancellationToken },
                    async (item, token) =>
                    {
                        var session = await sessions.Reader.ReadAsync(token).ConfigureAwait(false);
                        try { await CopyWithReconnectsAsync(plan, run, session, item, token).ConfigureAwait(false); }
                        finally
                        {
                            if (width < lanes) await session.ResetAsync().ConfigureAwait(false);
                            sessions.Writer.TryWrite(session);
                        }
                    }).ConfigureAwait(false);
            }

            // Anything copied again needs a new snapshot: the follow-on steps a resume kept run again.
            var copied = batches.Count > 0;
            var ended = false;
            foreach (var item in plan.Items.Where(i => i.State.OutputPath.Length == 0 && (ToRun(run, i) || copied && i.State.Status != ItemStatus.Skipped)))
            {
                if (ended = await RunStageAsync(plan, run, item, cancellationToken).ConfigureAwait(false)) break;
            }
            if (!ended)
                run.Update(s => s with { Status = s.Items.Any(i => i.Status == ItemStatus.Failed) ? RunStatus.CompletedWithProblems : RunStatus.Completed });
        }
        catch (RunFailedException failure)
        {
            End(run, RunStatus.Failed, failure.Failure, failure.Message);
        }
        catch (RunInterruptedException interrupted)
        {
            End(run, RunStatus.Interrupted, RunFailure.None, interrupted.Message);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            End(run, RunStatus.Cancelled, RunFailure.None, "cancelled");
        }
        catch (Exception unexpected)
        {
            logger.LogError(unexpected, "Backup of {Name} failed", plan.Name);
            End(run, RunStatus.Failed, RunFailure.Unexpected, unexpected.Message);
        }
        finally
        {
            while (sessions.Reader.TryRead(out var session)) await session.DisposeAsync().ConfigureAwait(false);
            run.Update(s => s with { FinishedAt = DateTimeOffset.UtcNow });
            try
            {
                await File.WriteAllTextAsync(run.LocalPath(OutputLayout.VerifyReportFile),
                    VerifyReport.Render(run.State, run.State.Items.Sum(i => i.Bytes)), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                run.Log.Write("REPORT not written: " + e.Message);
            }
            run.Log.Write($"END {run.State.Status}: {run.State.Summary()}{(run.State.FailureMessage is { } why ? " - " + why : "")}");
            run.Changed -= relay;
        }
        logger.LogInformation("Backup of {Name} ended {Status}: {Summary}", plan.Name, run.State.Status, run.State.Summary());
        return run.State;
    }

    /// <summary>Items a resume already finished, and items the plan skips, are not run again.</summary>
    private static bool ToRun(BackupRun run, PlannedItem item) => run.State.Find(item.Id) is { IsComplete: false };

    private static bool CanStreamTar(ConnectionProfile profile) => profile.UsesSsh && profile.Capabilities?.CanStreamTar == true;

    private static void End(BackupRun run, RunStatus status, RunFailure failure, string message) =>
        run.Update(s => s with { Status = status, Failure = failure, FailureMessage = message });

    /// <summary>
    /// Runs one item, reopening the lane's connections after a drop until the policy's budget is
    /// spent. A failure of the item itself is recorded on it and the run goes on.
    /// </summary>
    private async Task CopyWithReconnectsAsync(BackupPlan plan, BackupRun run, RunSession session, PlannedItem item, CancellationToken cancellationToken)
    {
        var reconnects = 0;
        DateTimeOffset? droppedAt = null;
        while (true)
        {
            try
            {
                await session.EnsureOpenAsync(cancellationToken).ConfigureAwait(false);
                if (droppedAt is not null)
                {
                    run.Update(s => s with { Reconnects = s.Reconnects + 1 });
                    run.Log.Write($"RECONNECTED for {item.Id}");
                    droppedAt = null;
                }
                await CopyAsync(plan, run, session, item, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Exception e) when (FatalFor(e) is { } failure)
            {
                throw new RunFailedException(failure, e.Message, e);
            }
            catch (Exception e) when (IsTransient(e) && !cancellationToken.IsCancellationRequested)
            {
                droppedAt ??= DateTimeOffset.UtcNow;
                if (DateTimeOffset.UtcNow - droppedAt > retry.Budget)
                    throw new RunInterruptedException($"The connection stayed down: {e.Message}", e);
                reconnects++;
                run.Log.Write($"DROPPED during {item.Id} ({e.Message}); reconnect {reconnects} in {retry.DelayFor(reconnects)}");
                await session.ResetAsync().ConfigureAwait(false);
                await Task.Delay(retry.DelayFor(reconnects), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogWarning(e, "{Item} failed", item.Id);
                run.Log.Write($"FAILED {item.Id}: {e.Message}");
                run.UpdateItem(item.Id, s => s with { Status = ItemStatus.Failed, Message = e.Message, FinishedAt = DateTimeOffset.UtcNow });
                return;
            }
        }
    }

    /// <summary>Transport failures that no retry mends, by the run failure they end the run with.</summary>
    private static RunFailure? FatalFor(Exception exception) => exception switch
    {
        AuthenticationFailedException => RunFailure.LoginRejected,
        HostKeyChangedException => RunFailure.HostKeyChanged,
        _ when DiskFull.Is(exception) => RunFailure.DiskFull,
        _ => null,
    };

    private static bool IsTransient(Exception exception)
    {
        for (var e = exception; e is not null; e = e.InnerException)
            if (e is TransientTransportException) return true;
        return false;
    }

    private async Task CopyAsync(BackupPlan plan, BackupRun run, RunSession session, PlannedItem item, CancellationToken cancellationToken)
    {
        var progress = Start(run, item);
        var target = plan.StagingPath(item.State);

        var copied = item.Kind switch
        {
            BackupItemKind.DatabaseDump => await DumpAsync(plan, session, item, target, progress, cancellationToken).ConfigureAwait(false),
            BackupItemKind.SqliteBundle => await SqliteAsync(plan, session, item, target, progress, cancellationToken).ConfigureAwait(false),
            BackupItemKind.MariaDbUsers => await TextAsync(target, p => DumpVerifier.VerifyTextDump(p, "-- Dump completed"),
                s => sshDump.DumpUsersAsync(RequireExec(session), s, progress, cancellationToken)).ConfigureAwait(false),
            BackupItemKind.PostgresGlobals => await TextAsync(target, p => DumpVerifier.VerifyTextDump(p, "PostgreSQL database cluster dump complete"),
                s => postgres.DumpGlobalsAsync(RequireExec(session), s, progress, cancellationToken)).ConfigureAwait(false),
            BackupItemKind.SystemInfo => await TextAsync(target, p => DumpVerifier.VerifyText(p, "# system info"),
                s => systemInfo.CollectAsync(RequireExec(session), s, progress, cancellationToken)).ConfigureAwait(false),
            BackupItemKind.SiteMirror or BackupItemKind.HomeMirror => await PullFilesAsync(plan, run, session, item, target, progress, cancellationToken).ConfigureAwait(false),
            BackupItemKind.RootFileSystem => await RootFileSystemAsync(session, item, target, progress, cancellationToken).ConfigureAwait(false),
            _ => throw new NotSupportedException($"No copy step for {item.Kind} items."),
        };

        foreach (var warning in copied.Warnings) run.Log.Write($"WARN {item.Id}: {warning}");
        var status = StatusFor(copied.Verification, copied.Warnings.Count > 0);
        run.Log.Write($"{status} {item.Id}: {copied.Verification.Summary}");
        run.UpdateItem(item.Id, s => s with
        {
            Status = status, Verification = copied.Verification, Bytes = copied.Bytes, Rung = copied.Rung,
            Message = copied.Warnings.Count > 0 ? string.Join("; ", copied.Warnings) : null, FinishedAt = DateTimeOffset.UtcNow,
        });
    }

    /// <summary>Marks an item running for one more attempt; the progress it reports raises <see cref="Progress"/>.</summary>
    private InlineProgress<long> Start(BackupRun run, PlannedItem item)
    {
        run.UpdateItem(item.Id, s => s with { Status = ItemStatus.Running, Attempts = s.Attempts + 1, StartedAt = DateTimeOffset.UtcNow, Message = null });
        return new InlineProgress<long>(bytes => Progress?.Invoke(this, new ItemProgress(item.Id, bytes)));
    }

    /// <summary>
    /// A passed check is Verified, or Warning when the copy warned; an approximate one is Warning; a
    /// step with nothing checked is Done; a problem or a missing output failed.
    /// </summary>
    private static ItemStatus StatusFor(VerificationResult verification, bool warned) => verification.Status switch
    {
        _ when verification.Passed => warned ? ItemStatus.Warning : ItemStatus.Verified,
        VerificationStatus.OkApprox => ItemStatus.Warning,
        VerificationStatus.NotVerified => ItemStatus.Done,
        _ => ItemStatus.Failed,
    };

    private static IRemoteExec RequireExec(RunSession session) =>
        session.Exec ?? throw new InvalidOperationException("This item needs a shell on the server, and the connection has none.");

    /// <summary>Only a site's config file is read from the home folder, so only it may open the file system to find it.</summary>
    private static async Task<DumpTarget> DumpTargetAsync(BackupPlan plan, RunSession session, DatabaseSource database, CancellationToken cancellationToken) =>
        new(plan.Profile, session.Exec, session.GetFileSystemAsync,
            (database.Access == DatabaseAccessKind.ConfigFile
                ? await session.GetHomeDirectoryAsync(cancellationToken).ConfigureAwait(false)
                : session.HomeDirectory) ?? RemotePath.Root);

    /// <summary>A MariaDB or PostgreSQL dump into one file, counted against the server's tables.</summary>
    private async Task<Copied> DumpAsync(BackupPlan plan, RunSession session, PlannedItem item, string target, IProgress<long> progress, CancellationToken cancellationToken)
    {
        var database = item.Database!;
        var dumpTarget = await DumpTargetAsync(plan, session, database, cancellationToken).ConfigureAwait(false);
        // A file, so the ladder can clear what a failed first rung wrote before the tunnel rung.
        var dumped = await WriteFileAsync(target, s => ladder.DumpAsync(dumpTarget, database, s, progress, cancellationToken)).ConfigureAwait(false);
        var verification = database.Engine == DatabaseEngine.Postgres
            ? DumpVerifier.VerifyPostgresCustom(target, dumped.ExpectedCount)
            : DumpVerifier.VerifyMariaDbDump(target, dumped.ExpectedCount);
        return new Copied(verification, dumped.Bytes, dumped.Warnings, dumped.Rung);
    }

    /// <summary>
    /// SQLite copies arrive as one gzipped tar; the plan keeps them as a folder, so the stream is
    /// unpacked on the way in and the folder is what is checked.
    /// </summary>
    private async Task<Copied> SqliteAsync(BackupPlan plan, RunSession session, PlannedItem item, string folder, IProgress<long> progress, CancellationToken cancellationToken)
    {
        var database = item.Database!;
        var dumpTarget = await DumpTargetAsync(plan, session, database, cancellationToken).ConfigureAwait(false);
        // Last run's copies go first, so a file no longer listed is not counted as this run's.
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        var unpack = new PipedWriteStream<ExtractResult>(stream =>
        {
            // The pipe's stream stays open, so what the unpacking leaves unread is drained, not refused.
            using var gunzip = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
            return TarExtractor.Extract(gunzip, folder, null, cancellationToken);
        });
        DumpResult dumped;
        try
        {
            dumped = await ladder.DumpAsync(dumpTarget, database, unpack, progress, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The copy's own failure is the one to report; the unpacking only saw its stream stop.
            try { await unpack.CompleteAsync().ConfigureAwait(false); } catch (Exception) { }
            throw;
        }
        var extracted = await unpack.CompleteAsync().ConfigureAwait(false);
        var verification = DumpVerifier.VerifySqliteFolder(folder, dumped.ExpectedCount ?? database.SqlitePaths.Count);
        return new Copied(verification, dumped.Bytes, [.. dumped.Warnings, .. extracted.Warnings], dumped.Rung);
    }

    /// <summary>A text file from one script, checked for the line its script always writes.</summary>
    private static async Task<Copied> TextAsync(string target, Func<string, VerificationResult> verify, Func<Stream, Task<DumpResult>> write)
    {
        var dumped = await WriteFileAsync(target, write).ConfigureAwait(false);
        return new Copied(verify(target), dumped.Bytes, dumped.Warnings, dumped.Rung);
    }

    /// <summary>
    /// A site's, web root's or home folder's files: a mirror fed by one tar stream when the server
    /// has tar and gzip, else a walk over SFTP; the mirror is checked against the server's listing.
    /// </summary>
    private async Task<Copied> PullFilesAsync(BackupPlan plan, BackupRun run, RunSession session, PlannedItem item, string localRoot, IProgress<long> progress, CancellationToken cancellationToken)
    {
        var isHome = item.Kind == BackupItemKind.HomeMirror;
        var home = isHome ? await session.GetHomeDirectoryAsync(cancellationToken).ConfigureAwait(false) ?? RemotePath.Root : "";
        // The home folder travels as a site of its own, without the folders the sites cover.
        var site = isHome
            ? new Site
            {
                ConnectionId = plan.Profile.Id, Name = item.Id, RootPath = home,
                ExtraExcludes = ExcludeRules.DefaultHomeExcludes.Select(p => RemotePath.Combine(home, p)).ToList(),
            }
            : item.Site!;
        var manifest = run.LocalPath(StagingLayout.Manifest(item.Id));
        Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);

        if (CanStreamTar(plan.Profile) && session.Exec is { } exec)
        {
            // The listing script prunes with find -path from inside the root, so patterns are './'- or '*/'-anchored.
            var excludes = isHome ? ExcludeRules.DefaultHomeExcludes : ExcludeRules.SiteDirectoryPatterns(site);
            var mirrored = await mirror.PullAsync(exec, site.RootPath, excludes, localRoot, manifest, ArchiveVerifier.SiteTolerance,
                progress, cancellationToken).ConfigureAwait(false);
            return new Copied(mirrored.Verification, mirrored.WireBytes, mirrored.Warnings);
        }

        var fileSystem = await session.GetFileSystemAsync(cancellationToken).ConfigureAwait(false);
        var pulled = await sftpTree.PullSiteAsync(fileSystem, site, localRoot, manifest, progress, cancellationToken).ConfigureAwait(false);
        return new Copied(ArchiveVerifier.VerifyTree(localRoot, manifest), pulled.Bytes, pulled.Warnings);
    }

    /// <summary>The root file system as one tar, counted on the server first so the archive can be checked against it.</summary>
    private async Task<Copied> RootFileSystemAsync(RunSession session, PlannedItem item, string target, IProgress<long> progress, CancellationToken cancellationToken)
    {
        var exec = RequireExec(session);
        var server = item.Server!;
        var expected = await tarStream.CountRootFilesAsync(exec, ExcludeRules.RootFindPaths(server), cancellationToken).ConfigureAwait(false);
        var pulled = await WriteFileAsync(target, s => tarStream.PullRootFileSystemAsync(exec, server, expected, s, progress, cancellationToken)).ConfigureAwait(false);
        return new Copied(ArchiveVerifier.VerifyTar(target, expected, ArchiveVerifier.RootTolerance), pulled.Bytes, pulled.Warnings);
    }

    /// <summary>Writes through a partial file that takes the real name only once complete.</summary>
    private static async Task<T> WriteFileAsync<T>(string path, Func<Stream, Task<T>> write)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var partial = OutputLayout.PartialPath(path);
        try
        {
            T result;
            await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
                result = await write(file).ConfigureAwait(false);
            File.Move(partial, path, overwrite: true);
            return result;
        }
        catch
        {
            File.Delete(partial);
            throw;
        }
    }

    /// <summary>
    /// One follow-on step through the stage of its kind. Returns true when its result ends the run
    /// (<see cref="StageResult.Fatal"/>).
    /// </summary>
    private async Task<bool> RunStageAsync(BackupPlan plan, BackupRun run, PlannedItem item, CancellationToken cancellationToken)
    {
        var progress = Start(run, item);
        StageResult result;
        try
        {
            result = stages.FirstOrDefault(s => s.Kind == item.Kind) is { } stage
                ? await stage.RunAsync(new StageContext(plan, run, run.State.Find(item.Id)!, progress), cancellationToken).ConfigureAwait(false)
                : StageResult.Skip("this step is not part of this program");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(e, "{Item} failed", item.Id);
            result = StageResult.Problem(e.Message);
        }

        var warnings = result.Warnings ?? [];
        foreach (var warning in warnings) run.Log.Write($"WARN {item.Id}: {warning}");
        if (result.Apply is { } apply) run.Update(apply);
        var status = result.Skipped ? ItemStatus.Skipped : StatusFor(result.Verification, warnings.Count > 0);
        run.Log.Write($"{status} {item.Id}: {result.Message ?? result.Verification.Summary}");
        run.UpdateItem(item.Id, s => s with
        {
            Status = status, Verification = result.Verification, Bytes = result.Bytes, FinishedAt = DateTimeOffset.UtcNow,
            Message = result.Message ?? (warnings.Count > 0 ? string.Join("; ", warnings) : null),
        });

        if (result.Fatal is not { } fatal || fatal == RunFailure.None) return false;
        End(run, RunStatus.Failed, fatal, result.Verification.Summary);
        return true;
    }
}

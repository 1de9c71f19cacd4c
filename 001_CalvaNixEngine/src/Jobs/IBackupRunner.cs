using CalvaNix.Core.Model;

namespace CalvaNix.Engine.Jobs;

/// <summary>
/// Runs a backup plan into an existing run record, reporting state changes and per-item progress.
/// </summary>
public interface IBackupRunner
{
    event EventHandler<BackupRunState>? StateChanged;

    event EventHandler<ItemProgress>? Progress;

    /// <summary>
    /// The caller supplies the run record, and this method does not create it.
    /// </summary>
    Task<BackupRunState> RunAsync(
        BackupPlan plan,
        BackupRun run,
        int siteParallelism,
        CancellationToken cancellationToken
    );
}

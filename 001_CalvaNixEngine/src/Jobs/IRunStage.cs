using CalvaNix.Core.Model;

namespace CalvaNix.Engine.Jobs;

/// <summary>
/// A stage of a backup run: it produces one kind of backup item and returns its outcome as a
/// <see cref="StageResult"/>.
/// </summary>
public interface IRunStage
{
    /// <summary>
    /// Which items the stage produces.
    /// </summary>
    BackupItemKind Kind { get; }

    /// <summary>
    /// Runs the stage and describes its outcome.
    /// </summary>
    Task<StageResult> RunAsync(StageContext context, CancellationToken cancellationToken);
}

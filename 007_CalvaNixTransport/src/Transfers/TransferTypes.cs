using System;
using System.Collections.Generic;
using CalvaNix.Core.Model;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Transport.Transfers;

/// <summary>One upload or download job.</summary>
/// <param name="Sources">Files and directories to copy.</param>
/// <param name="TargetDirectory">Local directory for downloads, remote directory for uploads.</param>
public sealed record TransferRequest(
    ConnectionProfile Profile,
    TransferDirection Direction,
    IReadOnlyList<RemoteEntry> Sources,
    string TargetDirectory);

/// <summary>What an upload or download would clobber, offered when overwrite confirmation is on.</summary>
/// <param name="Existing">How many planned paths already exist on the target.</param>
/// <param name="TotalFiles">How many files the plan copies in all.</param>
/// <param name="Examples">Some of the clobbered paths, for the prompt.</param>
public sealed record OverwritePrompt(int Existing, int TotalFiles, IReadOnlyList<string> Examples);

/// <summary>
/// A bulk copy of one or more paths in one direction: files and directories with per-file progress,
/// speed, and cancellation.
/// </summary>
public sealed class TransferBatch
{
    /// <summary>
    /// The batch is empty until SetItems runs. Until then IsFinished is true, because All over no
    /// items holds, and every count is zero.
    /// </summary>
    private IReadOnlyList<TransferItem> _items = Array.Empty<TransferItem>();

    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>
    /// Sources are not kept. Items come later from the plan via SetItems.
    /// </summary>
    internal TransferBatch(TransferRequest request)
    {
        Profile = request.Profile;
        Direction = request.Direction;
        TargetDirectory = request.TargetDirectory;
    }
    public ConnectionProfile Profile { get; }
    public TransferDirection Direction { get; }
    public string TargetDirectory { get; }
    /// <summary>Every file and directory to copy.</summary>
    public IReadOnlyList<TransferItem> Items => _items;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// A batch with no items counts as finished.
    /// </summary>
    public bool IsFinished => System.Linq.Enumerable.All(_items, i => i.IsFinished);
    /// <summary>How many items are in the given state, for counting and removing by state.</summary>
    public int Count(TransferState state) => System.Linq.Enumerable.Count(_items, i => i.State == state);

    /// <summary>Bytes the whole batch will copy; directories contribute none.</summary>
    public long TotalBytes => System.Linq.Enumerable.Sum(_items, i => i.Size);

    /// <summary>Items skipped while planning, such as links.</summary>
    public IReadOnlyList<string> Notes { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Items and notes are replaced together, so the notes always match the current items.
    /// </summary>
    internal void SetItems(IReadOnlyList<TransferItem> items, IReadOnlyList<string> notes)
    {
        _items = items;
        Notes = notes;
    }
}

/// <summary>One destination path with its source, as produced by <see cref="TransferPlanner"/>.</summary>
/// <param name="TargetPath">Forward-slashed remote path, or a Windows path for downloads.</param>
public sealed record PlannedItem(TransferItemKind Kind, string SourcePath, string TargetPath, long Size);

/// <summary>The expanded filesystem shape a transfer will execute, before a batch or queue item exists.</summary>
public sealed record TransferPlan(IReadOnlyList<PlannedItem> Items, IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Directory items are not counted.
    /// </summary>
    public int FileCount => System.Linq.Enumerable.Count(Items, i => i.Kind == TransferItemKind.File);
}

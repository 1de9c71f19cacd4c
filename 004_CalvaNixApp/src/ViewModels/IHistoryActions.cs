using CalvaNix.Core.Model;
using CalvaNix.Storage.Repo;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// The history actions of a file pane: choosing the snapshot shown, and opening, saving and restoring its files.
/// </summary>
public interface IHistoryActions
{
    /// <summary>Turns history on or off.</summary>
    Task ToggleHistoryAsync(bool on);

    /// <summary>Selects the snapshot of <paramref name="chip"/>.</summary>
    Task SelectSnapshotAsync(SnapshotChipViewModel chip);

    /// <summary>Refreshes the snapshots.</summary>
    Task RefreshSnapshotsAsync();

    /// <summary>Switches the history between the first copy and the second copy.</summary>
    Task SwitchHistorySourceAsync(bool secondCopy);

    /// <summary>Opens a copy of <paramref name="entry"/>.</summary>
    Task OpenCopyAsync(FileEntryViewModel entry);

    /// <summary>Restores the entries to a folder.</summary>
    Task RestoreToFolderAsync(IReadOnlyList<FileEntryViewModel> entries);

    /// <summary>Saves the entries as a zip.</summary>
    Task SaveAsZipAsync(IReadOnlyList<FileEntryViewModel> entries);

    /// <summary>Saves a copy of one file somewhere else.</summary>
    Task SaveCopyAsync(FileEntryViewModel entry);

    /// <summary>Shows every version of <paramref name="entry"/>.</summary>
    Task ShowVersionsAsync(FileEntryViewModel entry);

    /// <summary>Restores the entries over the live files.</summary>
    Task RestoreToLiveAsync(IReadOnlyList<FileEntryViewModel> entries);
}

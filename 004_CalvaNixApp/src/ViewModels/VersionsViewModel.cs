using CalvaNix.Storage.History;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.ViewModels;

/// <summary>The stored versions of one file, newest first, for the versions dialog to choose from.</summary>
public sealed partial class VersionsViewModel : ObservableObject
{
    /// <param name="versions">Newest first, as the history service returns them.</param>
    /// <param name="currentSnapshotId">The snapshot the pane shows now, marked in the list.</param>
    public VersionsViewModel(string name, IReadOnlyList<FileVersion> versions, string currentSnapshotId)
    {
        Name = name;
        // A version counts as changed when its size or time differs from the next older one; the
        // oldest has nothing to compare with and counts as changed.
        Rows = versions.Select((v, i) => new FileVersionRow(v,
                i + 1 >= versions.Count || v.Size != versions[i + 1].Size || v.Mtime != versions[i + 1].Mtime,
                v.Snapshot.Id == currentSnapshotId))
            .ToList();
        _selected = Rows.FirstOrDefault(r => r.IsCurrent);
    }

    public string Name { get; }
    public IReadOnlyList<FileVersionRow> Rows { get; }

    [ObservableProperty]
    private FileVersionRow? _selected;
}

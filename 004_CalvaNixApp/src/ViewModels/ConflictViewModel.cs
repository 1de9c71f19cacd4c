using CalvaNix.App.Infrastructure;
using CalvaNix.Sync.Engine;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.ViewModels;

/// <summary>One unresolved conflict, shaped for the recovery list.</summary>
public sealed class ConflictViewModel : ObservableObject
{
    /// <summary>
    /// Holds the engine's conflict as given; every display property reads through it on each
    /// access, so nothing here is cached.
    /// </summary>
    public ConflictViewModel(Conflict conflict, string siteName)
    {
        Conflict = conflict;
        SiteName = siteName;
    }

    public Conflict Conflict { get; }

    public string SiteName { get; }

    public string Path => Conflict.RelativePath;

    public string Summary => Conflict.Summary;

    /// <summary>One honest line comparing the two sides: size and time of each.</summary>
    /// <remarks>The last synced state is worth showing too, because it tells you which side
    /// actually moved. A file with no baseline at all counts as never synced.</remarks>
    public string Detail =>
        (
            Conflict.Local is null
                ? "here: deleted"
                : $"here: {Formatting.Bytes(Conflict.Local.Size)}, {Formatting.LocalTime(Conflict.Local.Modified)}"
        )
        + " · "
        + $"server: {Formatting.Bytes(Conflict.Remote.Size)}, {Formatting.LocalTime(Conflict.Remote.Modified)}"
        + " · "
        + (
            Conflict.LastSynced is null
                ? "never synced"
                : $"last synced: {Formatting.Bytes(Conflict.LastSynced.Size)}, {Formatting.LocalTime(Conflict.LastSynced.Modified)}"
        );

    /// <summary>The button label for "ours wins": it pushes on a modify and deletes on a deletion.</summary>
    public string OverwriteLabel => Conflict.IsDeletion ? "Delete on server" : "Overwrite server";

    public string Name => $"Conflict {Path}";
}

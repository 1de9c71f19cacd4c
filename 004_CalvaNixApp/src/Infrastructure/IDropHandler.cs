using CalvaNix.App.ViewModels;

namespace CalvaNix.App.Infrastructure;

/// <summary>The app-side handlers the drag behavior calls.</summary>
public interface IDropHandler
{
    /// <summary>One drop on a pane.</summary>
    Task DropAsync(FilePaneViewModel target, string targetDirectory, DragPayload payload);

    /// <summary>A drop of files from Explorer, given their local paths.</summary>
    Task DropExplorerFilesAsync(FilePaneViewModel target, string targetDirectory, IReadOnlyList<string> localPaths);
}

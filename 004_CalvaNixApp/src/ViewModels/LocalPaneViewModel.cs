using System.Diagnostics;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Local;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.ViewModels;

/// <summary>The operator's own machine, in the same two panes the server gets.</summary>
/// <remarks>Nothing here needs a session or the service running: rights, roles and sites are
/// all security over somewhere else, and none of them change what is at the end of a local path.</remarks>
public sealed class LocalPaneViewModel(IDialogService dialogs, ILogger logger) : FilePaneViewModel(dialogs, logger)
{
    private readonly LocalFileSystem _fileSystem = new();

    public override string Title => "Local";

    public override bool IsRemote => false;

    public override string OpenFileLabel => "Open";

    public override bool SupportsPermissions => false;

    protected override IFileSystem FileSystem => _fileSystem;

    /// <summary>
    /// The parent of a drive root is null from GetDirectoryName, mapped to empty so IsAtRoot treats
    /// it as the top.
    /// </summary>
    protected override string ParentOf(string path) => System.IO.Path.GetDirectoryName(path) ?? string.Empty;

    protected override string Combine(string directory, string name) => System.IO.Path.Combine(directory, name);

    /// <summary>
    /// Empty path is the local root, above the drives.
    /// </summary>
    protected override bool IsAtRoot(string path) => string.IsNullOrEmpty(path);

    // Hands the file to the shell, which knows every type and what opens it. No
    // UseShellExecute and the app has to know MIME types itself, which it does not.
    protected override Task OpenFileAsync(FileEntryViewModel entry)
    {
        try
        {
            // The process handle is not kept; the app neither waits on nor tracks what the shell
            // starts.
            Process.Start(new ProcessStartInfo(entry.FullPath) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            ErrorMessage = $"Could not open {entry.Name}. {PlainError.Describe(e)}";
        }
        return Task.CompletedTask;
    }
}

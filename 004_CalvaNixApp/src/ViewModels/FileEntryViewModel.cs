/*
 * Wraps one remote listing entry for display as bindable text and flags; only StatusText is
 * settable and raises change notifications, while the rest read the wrapped entry on each access.
 */
using CalvaNix.Transport.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.ViewModels;

public sealed partial class FileEntryViewModel : ObservableObject
{
    [ObservableProperty] private string _statusText = string.Empty;

    public FileEntryViewModel(RemoteEntry entry) => Entry = entry;
    public RemoteEntry Entry { get; }
    public string Name => Entry.Name;
    public string FullPath => Entry.FullPath;
    public bool IsDirectory => Entry.Kind == EntryKind.Directory;
    /// <summary>
    /// Symlinks count as navigable too, so a link can be opened like a folder even though
    /// IsDirectory is false.
    /// </summary>
    public bool IsNavigable => Entry.Kind is EntryKind.Directory or EntryKind.Symlink;
    public bool Hidden => Entry.Hidden;

    /// <summary>
    /// Directories get -1 so they sort before any file, including empty ones, in an ascending size
    /// sort.
    /// </summary>
    public long SortSize => IsDirectory ? -1 : Entry.Size;

    public string SizeText => IsDirectory ? string.Empty : Infrastructure.Formatting.Bytes(Entry.Size);
    public string ModifiedText => Infrastructure.Formatting.LocalTime(Entry.Modified);
    public string ModeText => Entry.ModeOctal ?? string.Empty;

    // A small glyph standing in for the file-type icon.
    public string Glyph => Entry.Kind switch
    {
        EntryKind.Directory => "\uE8B7",   // folder
        EntryKind.Symlink => "\uE157", // link
        EntryKind.File => "\uE873",
        _ => "\uE8B6",
    };
}

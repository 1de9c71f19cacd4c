/*
 * Turns one FileVersion into display text for a history row. The snapshot label comes from a
 * SnapshotChipViewModel, and size and modification time are formatted only when present. The
 * changed and current flags come from the caller and become fixed captions.
 */
using CalvaNix.App.Infrastructure;
using CalvaNix.Storage.History;

namespace CalvaNix.App.ViewModels;

/// <summary>One snapshot's copy of a file, a row in the version history list.</summary>
public sealed class FileVersionRow
{
    public FileVersionRow(FileVersion version, bool changed, bool isCurrent)
    {
        Version = version;
        Label = new SnapshotChipViewModel(version.Snapshot).Label;
        // A missing size or time gives an empty string, so the column stays blank rather than
        // showing zero.
        SizeText = version.Size is { } size ? Formatting.Bytes(size) : string.Empty;
        ModifiedText = version.Mtime is { } mtime ? Formatting.LocalTime(mtime) : string.Empty;
        Changed = changed;
        IsCurrent = isCurrent;
    }

    public FileVersion Version { get; }
    public string SnapshotId => Version.Snapshot.Id;
    public string Label { get; }
    public string SizeText { get; }
    public string ModifiedText { get; }
    public bool Changed { get; }
    public string ChangedText => Changed ? "changed" : "same as the older one";
    public bool IsCurrent { get; }
    public string CurrentMark => IsCurrent ? "shown now" : string.Empty;
}

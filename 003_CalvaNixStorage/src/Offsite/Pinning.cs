namespace CalvaNix.Storage.Offsite;

/// <summary>
/// Marks the offsite repository "Always keep on this device", so the sync client never turns its
/// files into placeholders restic would have to download (see <see cref="SyncFolderInspector"/>).
/// </summary>
public static class Pinning
{
    /// <summary>Pins the folder, and with <paramref name="recursive"/> everything in it; returns how many entries were newly pinned.</summary>
    public static int Pin(string folder, bool recursive)
    {
        // The attribute is Windows' own; elsewhere there is no sync client placeholder to prevent.
        if (!OperatingSystem.IsWindows() || !Directory.Exists(folder))
        {
            return 0;
        }

        var pinned = 0;
        var entries = recursive
            ? Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories).Prepend(folder)
            : [folder];
        foreach (var entry in entries)
        {
            try
            {
                if (SyncFolderInspector.IsPinned(entry))
                {
                    continue;
                }
                File.SetAttributes(entry, (File.GetAttributes(entry) | SyncFolderInspector.Pinned) & ~SyncFolderInspector.Unpinned);
                pinned++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // One entry that will not take the flag leaves the rest pinned; the next copy tries again.
            }
        }

        return pinned;
    }
}

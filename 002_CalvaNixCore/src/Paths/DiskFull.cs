namespace CalvaNix.Core.Paths;

/// <summary>
/// Recognises a *full destination disk* among exceptions and native stream errors.
/// Kept free of any OS call so it behaves identically on Linux and Windows.
/// </summary>
/// <remarks>
/// Two layers, because .NET surfaces these two ways:
/// <list type="bullet">
/// <item><description>
/// A <see cref="System.IO.IOException"/> carries the Win32 code in its HResult
/// (<c>ERROR_DISK_FULL</c> = 112, <c>ERROR_HANDLE_DISK_FULL</c> = 39).
/// </description></item>
/// <item><description>
/// Anything that lost its type — a native stream error, an exception re-wrapped by a
/// library — still carries the message text.
/// </description></item>
/// </list>
/// The text match is deliberately the fallback, not the primary path: a filesystem's wording is
/// not a contract.
/// </remarks>
public static class DiskFull
{
    /// <summary><c>ERROR_DISK_FULL</c> (Win32 112).</summary>
    private const int ErrorDiskFull = 112;

    /// <summary><c>ERROR_HANDLE_DISK_FULL</c> (Win32 39): can be raised while WRITING, despite the name.</summary>
    private const int ErrorHandleDiskFull = 39;

    /// <summary>True when the exception, or anything it wraps, reports a full destination.</summary>
    public static bool Is(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            // Only the low 16 bits hold the Win32 code; the upper bits carry the facility and
            // severity, e.g. 0x80070070 masks to 112.
            if (current is IOException io && (io.HResult & 0xFFFF) is ErrorHandleDiskFull or ErrorDiskFull)
            {
                return true;
            }

            // Lost-the-type path: the message is all that survived.
            if (Is(current.Message))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True when the text reads like a full destination. No OS call — testable anywhere.</summary>
    public static bool Is(string? text) =>
        text is not null
        && (text.Contains("not enough space", StringComparison.OrdinalIgnoreCase)
            || text.Contains("no space left", StringComparison.OrdinalIgnoreCase)
            || text.Contains("disk full", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The root of the volume a folder lives on, for the message — <c>D:\</c> rather than the
    /// whole <c>D:\Backups\BugOut\files</c>, which reads as a file you could delete.
    /// </summary>
    public static string DriveOf(string folder)
    {
        try
        {
            // Trimming the separator gives "D:" rather than "D:\"; on Linux the root "/" trims to
            // empty and the original folder is returned instead.
            var root = Path.GetPathRoot(Path.GetFullPath(folder))?.TrimEnd('\\', '/');
            return string.IsNullOrEmpty(root) ? folder : root;
        }
        catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
        {
            // Only path-shape errors fall back to the raw folder; anything else still propagates.
            return folder;
        }
    }

    /// <summary>
    /// The user-facing sentence. <paramref name="isBackupFolder"/> decides whether "move the
    /// backup folder" is a remedy at all.
    /// </summary>
    public static string Message(string folder, bool isBackupFolder) =>
        $"The drive {DriveOf(folder)} is full. Free some space{(isBackupFolder ? ", or move the backup folder in Settings," : "")}"
        + " and run Back up now.";
}

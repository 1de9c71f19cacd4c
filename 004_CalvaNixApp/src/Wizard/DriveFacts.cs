using System.IO;

namespace CalvaNix.App.Wizard;

/// <summary>What the wizard needs to know about one drive.</summary>
/// <remarks>
/// It is filled in by asking the drive itself (<see cref="SystemDrives"/>), never by
/// guessing from the path. A DPAPI key file must sit on the same volume as the
/// data it protects (SPEC §8.3), so "can I write there" is the question; "is it
/// fixed" is only the tie-break between two drives that both pass it.
/// </remarks>
public sealed record DriveFacts(
    string Root,
    bool IsFixed,
    bool IsRemovable,
    bool IsReady,
    long FreeBytes,
    long TotalBytes,
    bool IsSystem)
{
    /// <summary>Drive letter with the separator, e.g. <c>D:\</c> becomes <c>D:</c>.</summary>
    public string Letter => Root.TrimEnd('\\', '/');
}

/// <summary>
/// The drives this machine really has.
/// </summary>
/// <remarks>
/// DriveInfo, never GetLogicalDrives: a mapped network drive is in that list but
/// DPAPI cannot run on it (SPEC §18), and an SD card that was unplugged answers
/// IsReady false here and fails loudly when the snapshot cannot be written.
/// </remarks>
public sealed class SystemDrives : IDrives
{
    /// <summary>
    /// One entry per drive DriveInfo reports, in its order; a drive that throws while being read
    /// still appears, with every flag false and zero bytes, so later filters drop it.
    /// </summary>
    public IReadOnlyList<DriveFacts> List()
    {
        // The root of the Windows system folder marks the system drive; "C:\" is used only when no
        // root can be read.
        string system = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        var facts = new List<DriveFacts>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Sizes are read only when the drive is ready, because reading them on a drive
                // that is not ready throws; an unready drive reports zero free and zero total.
                bool ready = drive.IsReady;
                facts.Add(new DriveFacts(
                    drive.Name,
                    drive.DriveType == DriveType.Fixed,
                    drive.DriveType == DriveType.Removable,
                    ready,
                    ready ? drive.AvailableFreeSpace : 0L,
                    ready ? drive.TotalSize : 0L,
                    string.Equals(drive.Name, system, StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A drive that cannot be queried is kept as not fixed, not ready and not the
                // system drive, so Choose never offers it.
                facts.Add(new DriveFacts(drive.Name, false, false, false, 0L, 0L, false));
            }
        }
        return facts;
    }

    public DriveFacts? For(string path)
    {
        // A relative path has an empty root, which matches no drive, so For returns null for it as
        // well as for a null root.
        string? root = Path.GetPathRoot(path);
        if (root is null) return null;
        // A drive root and the root of the path normally differ only in case
        // ("C:\" vs "c:\"), and Windows does not care which is asked about.
        return List().FirstOrDefault(d =>
            string.Equals(d.Root, root, StringComparison.OrdinalIgnoreCase));
    }
}

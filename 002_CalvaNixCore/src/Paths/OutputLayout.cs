using System.Globalization;

namespace CalvaNix.Core.Paths;

/// <summary>
/// The v1 on-disk layout, shared by the engines so a folder written by one is restorable by
/// the other.
/// <para>
/// <c>{BackupRoot}\runs\{Connection}\{yyyy-MM-dd}\</c> with per-item subfolders,
/// <c>run.json</c>, <c>run.log</c> and <c>verify-report.txt</c> at the run folder root.
/// </para>
/// </summary>
public static class OutputLayout
{
    /// <summary>Persisted run state, at the run folder root.</summary>
    public const string RunStateFile = "run.json";

    /// <summary>Persisted run log, at the run folder root.</summary>
    public const string RunLogFile = "run.log";

    /// <summary>Written at the run folder root after Verify completes.</summary>
    public const string VerifyReportFile = "verify-report.txt";

    /// <summary>Suffix for partial files.</summary>
    public const string PartialSuffix = ".bugout-part";

    /// <summary><c>yyyy-MM-dd</c>, the v1 run-folder date format.</summary>
    public static string DateFolderName(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>All backups of one connection.</summary>
    public static string ConnectionFolder(string runsRoot, string connectionName) =>
        Path.Combine(runsRoot, SafeName(connectionName));

    /// <summary>One run of one connection.</summary>
    public static string RunFolder(string runsRoot, string connectionName, DateOnly date) =>
        Path.Combine(ConnectionFolder(runsRoot, connectionName), DateFolderName(date));

    /// <summary>
    /// A remote relative path as a local path below <paramref name="folder"/>, mapping each
    /// segment to a separate directory level.
    /// </summary>
    public static string ToLocal(string folder, string relativePath) =>
        Path.Combine(folder, relativePath.Replace(RemotePath.Separator, Path.DirectorySeparatorChar));

    /// <summary>Where a file is written until it is complete.</summary>
    public static string PartialPath(string localPath) => localPath + PartialSuffix;

    /// <summary>
    /// Strips path separators and characters the platform rejects, so a user-named connection
    /// or site cannot escape the backup root.
    /// </summary>
    public static string SafeName(string name)
    {
        // Trim runs before mapping, so leading and trailing spaces never become underscores.
        ArgumentNullException.ThrowIfNull(name);

        var invalid = Path.GetInvalidFileNameChars();
        // The separators are listed explicitly because the invalid-character set differs by
        // platform and may not include both.
        var cleaned = new string(name.Trim().Select(c => invalid.Contains(c) || c is '/' or '\\' ? '_' : c).ToArray());

        // Dots and spaces are stripped from the ends so names like ".." collapse to "_" and cannot
        // climb a level; a name that empties out becomes "_".
        return cleaned.Trim('.', ' ') is { Length: > 0 } safe ? safe : "_";
    }
}

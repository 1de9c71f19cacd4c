using CalvaNix.Core.Paths;

namespace CalvaNix.Storage.Repo;

/// <summary>
/// Where everything of the backup lives, worked out from the backup folder and the offsite folder
/// rather than from separate settings for each piece:
///
///   <backup folder>\
///       repo\            the local restic repository
///       staging\         where each connection writes before its snapshot is taken
///           CONNECTION-NAME\
///       runs\            the per-run scratch area
///       cache\           restic's own cache for this repository
///
/// and, if the offsite copy is kept too,
///
///   <offsite folder>\     a second ordinary restic repository.
/// </summary>
public sealed class RepositoryLayout
{
    public const string RepoFolderName = "repo";
    public const string StagingFolderName = "staging";
    public const string RunsFolderName = "runs";
    public const string CacheFolderName = "cache";
    public const string DefaultOffsiteFolderName = "CalvaNix-offsite";

    public RepositoryLayout(string backupRoot, string offsiteFolder)
    {
        BackupRoot = backupRoot;
        LocalRepo = Path.Combine(backupRoot, RepoFolderName);
        Staging = Path.Combine(backupRoot, StagingFolderName);
        Runs = Path.Combine(backupRoot, RunsFolderName);
        Cache = Path.Combine(backupRoot, CacheFolderName);
        OffsiteRepo = offsiteFolder;
    }

    public string BackupRoot { get; }

    public string LocalRepo { get; }

    public string Staging { get; }

    public string Runs { get; }

    public string Cache { get; }

    /// <summary>Null while the offsite copy is not set up.</summary>
    public string? OffsiteRepo { get; }

    /// <summary>
    /// A repository counts as existing only when its config file is there, so an empty or half-made
    /// folder does not.
    /// </summary>
    public bool LocalRepoExists => File.Exists(Path.Combine(LocalRepo, "config"));

    public bool OffsiteRepoExists => OffsiteRepo is not null && File.Exists(Path.Combine(OffsiteRepo, "config"));

    /// <summary>
    /// The folder holding a connection's most recent extract.
    /// </summary>
    public string StagingFor(string connectionName) => Path.Combine(Staging, OutputLayout.SafeName(connectionName));

    /// <summary>The scratch folder one run's extracts are written to.</summary>
    public string RunFolder(string connectionName, DateOnly date)
        => OutputLayout.RunFolder(Runs, connectionName, date);

    /// <summary>
    /// Where the offsite repository is offered by default: a folder of its own inside the given
    /// sync root.
    /// </summary>
    public static string ProposeOffsite(string syncRoot) => Path.Combine(syncRoot, DefaultOffsiteFolderName);

    /// <summary>
    /// True when the offsite repository and the backup folder are the same folder or one lies
    /// inside the other.
    /// </summary>
    public bool OffsiteOverlapsLocal
        => OffsiteRepo is not null && (IsUnder(OffsiteRepo, BackupRoot) || IsUnder(BackupRoot, OffsiteRepo));

    internal static bool IsUnder(string path, string root)
    {
        // Both paths get a trailing separator so that a folder such as backup2 is not taken to lie
        // under backup.
        var candidate = WithTrailingSeparator(Path.GetFullPath(path));
        var folder = WithTrailingSeparator(Path.GetFullPath(root));

        // Windows paths compare without regard to case, other platforms compare exactly.
        return candidate.StartsWith(folder, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    private static string WithTrailingSeparator(string path)
        => Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;
}

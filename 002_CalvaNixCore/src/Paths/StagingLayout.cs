namespace CalvaNix.Core.Paths;

/// <summary>
/// Where remote data lands on the <b>local</b> side while a run is in progress, and the
/// relative names of the folders and files inside a backup.
/// <para>
/// Two distinct trees are in play, which is why both names are spelled out here rather than
/// built inline at call sites:
/// </para>
/// <list type="bullet">
/// <item><description>the <b>staging</b> tree — <c>{BackupRoot}\staging\{Connection}</c>, the
/// transient download area.</description></item>
/// <item><description>the <b>runs</b> tree — <c>{BackupRoot}\runs</c>, the completed
/// backups.</description></item>
/// </list>
/// </summary>
public static class StagingLayout
{
    /// <summary>The transient download area below the backup root.</summary>
    public const string StagingFolderName = "staging";

    /// <summary>The completed backups below the backup root.</summary>
    public const string RunsFolderName = "runs";

    /// <summary>The repository folder.</summary>
    public const string RepoFolderName = "repo";

    /// <summary>The cache folder.</summary>
    public const string CacheFolderName = "cache";

    /// <summary>Folder holding a site's or web root's files.</summary>
    public const string FilesFolder = "files";

    /// <summary>Folder holding database dumps.</summary>
    public const string DatabasesFolder = "databases";

    /// <summary>Folder holding home directories.</summary>
    public const string HomeFolder = "_home";

    /// <summary>Folder holding web roots.</summary>
    public const string WebFolder = "www";

    /// <summary>Folder holding the filesystem archive.</summary>
    public const string FileSystemFolder = "filesystem";

    /// <summary>The root filesystem archive.</summary>
    public const string RootFileSystem = FileSystemFolder + "/rootfs.tar";

    /// <summary>System information text file.</summary>
    public const string SystemInfo = "system-info.txt";

    /// <summary>MariaDB users and grants dump.</summary>
    public const string MariaDbUsers = DatabasesFolder + "/mariadb-users-grants.sql";

    /// <summary>PostgreSQL globals dump.</summary>
    public const string PostgresGlobals = DatabasesFolder + "/postgres-globals.sql";

    /// <summary>Folder holding manifests.</summary>
    public const string ManifestsFolder = "manifests";

    /// <summary>The staging tree below the chosen backup folder: <c>{BackupRoot}\staging</c>.</summary>
    public static string StagingRoot(string backupRoot) =>
        Path.Combine(backupRoot, StagingFolderName);

    /// <summary>
    /// The <b>staging</b> folder of one connection's transient downloads:
    /// <c>{BackupRoot}\staging\{Connection}</c>.
    /// </summary>
    /// <param name="backupRoot">The chosen backup folder.</param>
    /// <param name="connectionName">
    /// The connection name; <see cref="OutputLayout.SafeName(string)">sanitised</see> so a
    /// user-supplied name cannot escape the staging tree.
    /// </param>
    public static string StagingFor(string backupRoot, string connectionName) =>
        Path.Combine(StagingRoot(backupRoot), OutputLayout.SafeName(connectionName));

    /// <summary>The runs tree below the chosen backup folder: <c>{BackupRoot}\runs</c>.</summary>
    public static string RunsRoot(string backupRoot) =>
        Path.Combine(backupRoot, RunsFolderName);

    /// <summary>The folder of one site.</summary>
    public static string SiteFolder(string siteName) => OutputLayout.SafeName(siteName);

    /// <summary>The files folder of one site.</summary>
    public static string SiteFiles(string siteName) => SiteFolder(siteName) + "/" + FilesFolder;

    /// <summary>The database dump of one site.</summary>
    public static string SiteDatabase(string siteName, string label) =>
        $"{SiteFolder(siteName)}/{DatabasesFolder}/{OutputLayout.SafeName(label)}.sql";

    /// <summary>The folder of one web root.</summary>
    public static string WebRootFolder(string name) => WebFolder + "/" + OutputLayout.SafeName(name);

    /// <summary>The files folder of one web root.</summary>
    public static string WebRootFiles(string name) => WebRootFolder(name) + "/" + FilesFolder;

    /// <summary>The MariaDB dump of one database.</summary>
    public static string MariaDbDump(string databaseName) =>
        DatabasesFolder + "/mariadb-" + OutputLayout.SafeName(databaseName) + ".sql";

    /// <summary>The PostgreSQL dump of one database.</summary>
    public static string PostgresDump(string databaseName) =>
        DatabasesFolder + "/postgres-" + OutputLayout.SafeName(databaseName) + ".dump";

    /// <summary>The folder holding one SQLite database.</summary>
    public static string SqliteFolder(string label) =>
        DatabasesFolder + "/sqlite-" + OutputLayout.SafeName(label);

    /// <summary>One manifest file.</summary>
    public static string Manifest(string name) =>
        ManifestsFolder + "/" + OutputLayout.SafeName(name) + ".manifest";

    /// <summary>
    /// One staged path from its remote relative path — the staging mirror of
    /// <see cref="OutputLayout.ToLocal(string, string)"/>. An empty path is the staging root.
    /// </summary>
    public static string ToLocal(string stagingRoot, string relativePath) =>
        relativePath.Length is 0
            ? stagingRoot
            : Path.Combine(stagingRoot, relativePath.Replace(RemotePath.Separator, Path.DirectorySeparatorChar));
}

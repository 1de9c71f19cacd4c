using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using Site = CalvaNix.Core.Model.Site;

namespace CalvaNix.Engine.Jobs;

/// <summary>
/// What one connection will back up, and what every item must produce when it succeeds.
/// </summary>
/// <param name="Profile">The connection - how to reach the account, and the retention that applies.</param>
/// <param name="RunFolder">The run folder.</param>
/// <param name="StagingRoot">The staging folder - what the copy phase writes and the compress phase reads.</param>
/// <param name="Date">The date of the run.</param>
/// <param name="Items">Every item this run backs up, in run order.</param>
/// <param name="Sites">The sites behind the items, for the phases that touch site records.</param>
/// <param name="Server">The server profile behind the items, when the plan came from one; null for a web account.</param>
/// <param name="IsPartial">True when the run backs up only part of the account.</param>
public sealed record BackupPlan(
    ConnectionProfile Profile,
    string RunFolder,
    string StagingRoot,
    DateOnly Date,
    IReadOnlyList<PlannedItem> Items,
    IReadOnlyList<Site> Sites,
    Server? Server,
    bool IsPartial = false)
{
    /// <summary>True when the plan came from a server profile rather than an account.</summary>
    public bool IsServer => Server is not null;

    /// <summary>
    /// The server's name wins over the profile's, so a server plan is labelled by its server.
    /// </summary>
    public string Name => Server?.Name ?? Profile.Name;

    public PlannedItem Find(string id) => Items.FirstOrDefault(i => i.Id == id);

    /// <summary>An item's staged output on this machine.</summary>
    public string StagingPath(BackupItemState item) => StagingLayout.ToLocal(StagingRoot, item.OutputPath);
}

/// <summary>
/// The options a run plans with - the ones that are chosen at run time rather than stored on the site
/// or the connection.
/// </summary>
/// <param name="IncludeHome">The whole backup does the home folder; one site backed up on its own does not.</param>
/// <param name="Partial">The finished run is partial.</param>
/// <param name="Offsite">Update the offsite copy after the local part.</param>
/// <param name="Scan">Run the exposed-file scan.</param>
/// <param name="CoveredSites">
/// The sites a resume or a retry re-runs. Null runs every enabled site; an empty set runs none.
/// </param>
public sealed record PlanOptions(
    bool IncludeHome = true,
    bool Partial = false,
    bool Offsite = false,
    bool Scan = false,
    IReadOnlySet<Guid>? CoveredSites = null)
{
    /// <summary>Back up every enabled site, and the home folder - the whole-account run.</summary>
    public static PlanOptions Full(bool offsite) => new() { Offsite = offsite };

    /// <summary>Back up sites and databases only - one site backed up on its own.</summary>
    public static PlanOptions OneSite(bool offsite) => new() { IncludeHome = false, Partial = true, Offsite = offsite };
}

/// <summary>
/// Turns what the user picked into a plan: which sites and home folder are backed up, plus the
/// fixed follow-on steps. Has nothing to do with actually running the backup.
/// </summary>
public static class BackupPlanner
{
    /// <summary>Well-known item ids.</summary>
    public const string HomeId = "home";
    public const string MariaDbUsersId = "mariadb-users";
    public const string PostgresGlobalsId = "postgres-globals";
    public const string SystemInfoId = "sysinfo";
    public const string RootFileSystemId = "rootfs";

    // The fixed follow-on steps, added after the items.
    public const string SnapshotId = "snapshot";
    public const string RetentionId = "retention";
    public const string OffsiteId = "offsite";
    public const string ExposedScanId = "scan";
    public const string MaintenanceId = "maintenance";

    /// <summary>
    /// "N" formats the Guid as 32 hex digits with no hyphens. The id is "db:" followed by those 32
    /// characters, which gives each database a fixed-length id that stays stable between runs.
    /// </summary>
    public static string DatabaseId(DatabaseSource database) => "db:" + database.Id.ToString("N");
    /// <summary>
    /// Uses the same "N" form as database ids, under a different prefix, so a site and a database
    /// can never share an id.
    /// </summary>
    public static string SiteId(Site site) => "site:" + site.Id.ToString("N");

    /// <summary>The id of a /var/www folder backed up as its own item.</summary>
    public static string WebRootId(string name) => "www:" + OutputLayout.SafeName(name);

    /// <summary>
    /// Plans an account run: the home folder and every supplied site, each site's files and its
    /// linked databases, followed by the fixed steps.
    /// </summary>
    /// <param name="sites">
    /// Only the sites being backed up this time - the caller decides, usually all of them.
    /// </param>
    public static BackupPlan PlanAccount(
        ConnectionProfile profile, IReadOnlyList<Site> sites, string backupRoot, DateOnly date, PlanOptions? options = null)
    {
        // Null options plan the whole account, including the home folder, with no offsite copy and
        // no scan.
        options ??= PlanOptions.Full(offsite: false);
        // An account plan keys its staging and run folders by the profile name.
        var paths = BackupPaths.For(backupRoot, profile.Name);
        // Sites are sorted by name, ignoring case, so the run order is the same whatever order the
        // caller supplies. The sorted list is also the one stored on the plan.
        var chosen = sites.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();

        var items = new List<PlannedItem>();
        foreach (var site in chosen)
        {
            foreach (var db in site.Databases)
            {
                // Coverage is re-checked for each database, and a database only runs when its site
                // is covered and the database itself is enabled. An enabled site outside
                // CoveredSites, or one the licence turned off (LeftOutByLicence), gets "needs a
                // licence". Every other skip gets "disabled", including
                // a disabled database on a covered site.
                var covered = Covered(site, options);
                var willRun = covered && db.Enabled;
                items.Add(new(
                    new() {
                        Id = DatabaseId(db),
                        Kind = BackupItemKind.DatabaseDump,
                        DisplayName = db.Label,
                        OutputPath = StagingLayout.SiteDatabase(site.Name, db.Label),
                        OwnerId = site.Id,
                        Status = willRun ? ItemStatus.Pending : ItemStatus.Skipped,
                        Message = willRun ? null : site.LeftOutByLicence || site.Enabled && !covered ? BackupItemState.NeedsLicence : "disabled",
                    },
                    site, db, Server: null));
            }
        }

        // All database items are added before any files item, so a run dumps every site's
        // databases before it copies any site files.
        foreach (var site in chosen)
        {
            // A site not backed up this time still gets an item, marked skipped.
            var covered = Covered(site, options);
            // Every chosen site gets a files item, so a skipped site still shows up with the
            // reason it was left out.
            items.Add(new(
                new() {
                    Id = SiteId(site),
                    Kind = BackupItemKind.SiteMirror,
                    DisplayName = site.Name,
                    OutputPath = StagingLayout.SiteFiles(site.Name),
                    OwnerId = site.Id,
                    Status = covered ? ItemStatus.Pending : ItemStatus.Skipped,
                    Message = covered ? null : site.Enabled || site.LeftOutByLicence ? BackupItemState.NeedsLicence : "disabled",
                },
                site, Database: null, Server: null));
        }

        // The home item has no owner and keeps the default status. It is never marked
        // skipped, so when it is included it always counts toward the expected staging
        // entries.
        if (options.IncludeHome)
        {
            items.Add(new(new() {
                Id = HomeId,
                Kind = BackupItemKind.HomeMirror,
                DisplayName = "home (outside the sites)",
                OutputPath = "_home",
            }, Site: null, Database: null, Server: null));
        }

        // Follow-on steps are added even when the site list is empty, unlike a server plan.
        AddStorageItems(items, options);

        var run = OutputLayout.RunFolder(paths.RunsRoot, profile.Name, date);
        return new BackupPlan(profile, run, paths.StagingRoot, date, items, chosen, Server: null, options.Partial);
    }

    /// <summary>
    /// Plans a server run: the databases, the MariaDB users and grants, the PostgreSQL globals, a
    /// system-info snapshot, the web roots, and optionally the root file system, followed by the
    /// fixed steps.
    /// </summary>
    public static BackupPlan PlanServer(
        ConnectionProfile profile, Server server, string backupRoot, DateOnly date, PlanOptions? options = null)
    {
        options ??= PlanOptions.Full(offsite: false);
        // Server paths are keyed by the server's name rather than the profile's, so two servers on
        // one connection get separate staging and run folders.
        var paths = BackupPaths.For(backupRoot, server.Name);
        var items = new List<PlannedItem>();
        foreach (var db in server.Databases)
        {
            // PostgreSQL and MariaDB dumps are named after DatabaseName and fall back to Label
            // when it is null. SQLite is copied as host files into a folder named after Label. Any
            // engine not listed is treated as MariaDB.
            var (kind, path) = db.Engine switch
            {
                DatabaseEngine.Postgres => (BackupItemKind.DatabaseDump, StagingLayout.PostgresDump(db.DatabaseName ?? db.Label)),
                DatabaseEngine.Sqlite => (BackupItemKind.SqliteBundle, StagingLayout.SqliteFolder(db.Label)),
                _ => (BackupItemKind.DatabaseDump, StagingLayout.MariaDbDump(db.DatabaseName ?? db.Label)),
            };

            // Server databases are gated only by their own Enabled flag. There are no sites here,
            // so CoveredSites has no effect on them.
            items.Add(new(
                new() {
                    Id = DatabaseId(db),
                    Kind = kind,
                    DisplayName = db.Label,
                    OutputPath = path,
                    OwnerId = server.Id,
                    Status = db.Enabled ? ItemStatus.Pending : ItemStatus.Skipped,
                    Message = db.Enabled ? null : "disabled",
                },
                Site: null, Database: db, Server: server));
        }

        // The MariaDB users item is added only when the server asks for it, and it has a fixed
        // output path under databases/.
        if (server.DumpMariaDbUsers)
        {
            items.Add(new(new()
            {
                Id = MariaDbUsersId,
                Kind = BackupItemKind.MariaDbUsers,
                DisplayName = "mariadb users+grants",
                OutputPath = "databases/mariadb-users-grants.sql",
                OwnerId = server.Id,
            },
            Site: null, Database: null, Server: server));
        }

        // The PostgreSQL globals item uses the same fixed-path pattern, under databases/.
        if (server.DumpPostgresGlobals)
        {
            items.Add(new(new()
            {
                Id = PostgresGlobalsId,
                Kind = BackupItemKind.PostgresGlobals,
                DisplayName = "postgres globals",
                OutputPath = "databases/postgres-globals.sql",
                OwnerId = server.Id,
            },
            Site: null, Database: null, Server: server));
        }

        if (server.CollectSystemInfo)
        {
            items.Add(new(new()
            {
                Id = SystemInfoId,
                Kind = BackupItemKind.SystemInfo,
                DisplayName = "system info",
                OutputPath = StagingLayout.SystemInfo,
                OwnerId = server.Id,
            },
            Site: null, Database: null, Server: server));
        }

        // One item per web root folder.
        var roots = server.Inventory?.WebRoots ?? [];
        foreach (var name in roots.Where(n => n.Length > 0 && !n.Contains('/')).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            // A stand-in Site record carrying the web root's path and excludes.
            var carrier = new Site { ConnectionId = server.ConnectionId, Name = name, RootPath = "/var/www/" + name, ExtraExcludes = server.ExtraExcludes };
            items.Add(new(new()
            {
                Id = WebRootId(name),
                Kind = BackupItemKind.SiteMirror,
                DisplayName = "/var/www/" + name,
                OutputPath = StagingLayout.WebRootFiles(name),
                OwnerId = server.Id,
            },
            carrier, Database: null, Server: server));
        }

        // The root file system archive comes after the web roots and before the follow-on steps.
        if (server.ArchiveFileSystem)
        {
            items.Add(new(new()
            {
                Id = RootFileSystemId,
                Kind = BackupItemKind.RootFileSystem,
                DisplayName = "root file system",
                OutputPath = "filesystem/rootfs.tar",
                OwnerId = server.Id,
            },
            Site: null, Database: null, Server: server));
        }

        // With no items there are no follow-on steps either.
        if (items.Count > 0)
            AddStorageItems(items, options);

        // The run folder also uses the server's name, matching the paths above.
        var run = OutputLayout.RunFolder(paths.RunsRoot, server.Name, date);
        // A server plan carries no site records. Its web root items hold their own Site objects,
        // and Sites stays empty.
        return new BackupPlan(profile, run, paths.StagingRoot, date, items, [], server, options.Partial);
    }

    /// <summary>A site is backed up unless it is off - or, when the options name the sites, unless
    /// it is not among them.</summary>
    private static bool Covered(Site site, PlanOptions options) =>
        site.Enabled && (options.CoveredSites is null || options.CoveredSites.Contains(site.Id));

    private static void AddStorageItems(List<PlannedItem> items, PlanOptions options)
    {
        if (options.Scan)
        {
            items.Add(new(new()
            {
                Id = ExposedScanId,
                Kind = BackupItemKind.ExposedScan,
                DisplayName = "exposed-file scan",
                OutputPath = "",
            }, Site: null, Database: null, Server: null));
        }

        // The follow-on order is fixed: scan (when asked for), snapshot, retention, offsite (when
        // asked for), then maintenance, which always comes last. Every follow-on step has an empty
        // OutputPath, so ExpectedStagingEntries leaves it out.
        items.Add(new(new()
        {
            Id = SnapshotId,
            Kind = BackupItemKind.Snapshot,
            DisplayName = SnapshotId,
            OutputPath = "",
        }, Site: null, Database: null, Server: null));

        items.Add(new(new()
        {
            Id = RetentionId,
            Kind = BackupItemKind.Retention,
            DisplayName = RetentionId,
            OutputPath = "",
        }, Site: null, Database: null, Server: null));

        if (options.Offsite)
        {
            items.Add(new(new()
            {
                Id = OffsiteId,
                Kind = BackupItemKind.OffsiteCopy,
                DisplayName = "offsite copy",
                OutputPath = "",
            }, Site: null, Database: null, Server: null));
        }

        items.Add(new(new()
        {
            Id = MaintenanceId,
            Kind = BackupItemKind.Maintenance,
            DisplayName = MaintenanceId,
            OutputPath = "",
        }, Site: null, Database: null, Server: null));
    }

    /// <summary>
    /// The output paths the staging tree should contain - every item with a staging path that was
    /// not skipped. The run's state wins over the plan's: a resume plans the sites it already
    /// finished as skipped, yet their copies belong to this run.
    /// </summary>
    public static IReadOnlyList<string> ExpectedStagingEntries(BackupPlan plan, BackupRunState state) =>
        plan.Items
            .Where(i => i.State.OutputPath.Length > 0 && (state.Find(i.Id) ?? i.State).Status != ItemStatus.Skipped)
            .Select(i => i.State.OutputPath)
            .ToList();
}

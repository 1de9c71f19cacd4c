using System.Collections.ObjectModel;
using CalvaNix.App.Infrastructure;
using CalvaNix.Core.Model;
using CalvaNix.Engine.Discovery;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// One line in the discovery screen. A site line and a database line carry their id as the
/// tag; a server-wide option carries a short string key.
/// </summary>
public sealed partial class DiscoveryRow : ObservableObject
{
    public DiscoveryRow(string name, string detail, bool isChecked, bool isChild, object tag)
    {
        Name = name;
        Detail = detail;
        IsChecked = isChecked;
        IsChild = isChild;
        Tag = tag;
    }

    public string Name { get; }

    public string Detail { get; }

    public bool IsChild { get; }

    public object Tag { get; }

    [ObservableProperty]
    public partial bool IsChecked { get; set; }
}

/// <summary>
/// The screen shared by two wizards. After a web-server discovery it lists the sites and
/// their databases, with the site allowance applied to the sites ticked in. After a server
/// discovery it lists the databases and the optional server-wide extras.
/// </summary>
public sealed class DiscoveryViewModel : ObservableObject
{
    /// <summary>Row keys for the server-wide extras, so the wizard can find them.</summary>
    public const string UsersOption = "option:users";
    public const string GlobalsOption = "option:globals";
    public const string SystemInfoOption = "option:sysinfo";
    public const string RootFileSystemOption = "option:rootfs";

    private readonly List<Guid> _cappedByLicence = [];
    private string? _capNote;

    private DiscoveryViewModel(string title, string headline, IReadOnlyList<string> notes,
        IEnumerable<DiscoveryRow> rows)
    {
        Title = title;
        Headline = headline;
        Notes = new ObservableCollection<string>(notes);
        Rows = new ObservableCollection<DiscoveryRow>(rows);
    }

    /// <summary>e.g. "Discovered on web01".</summary>
    public string Title { get; }

    /// <summary>e.g. "Found 3 sites, 5 databases".</summary>
    public string Headline { get; }

    public ObservableCollection<string> Notes { get; }

    public bool HasNotes => Notes.Count > 0;

    public ObservableCollection<DiscoveryRow> Rows { get; }

    /// <summary>The most sites that may be backed up, or null for unlimited.</summary>
    public int? SiteAllowance { get; private set; }

    /// <summary>True when some wanted sites were left unticked for want of a licence seat.</summary>
    public bool IsCapped => _cappedByLicence.Count > 0;

    /// <summary>
    /// The discovery after a web-server walk. The first <paramref name="siteAllowance"/> wanted
    /// sites are ticked and their enabled databases with them; any wanted site that falls beyond
    /// the allowance stays unticked and is recorded as capped by the licence.
    /// </summary>
    public static DiscoveryViewModel ForSites(ConnectionProfile profile, SiteDiscoveryResult result,
        int? siteAllowance = null, string? capNote = null)
    {
        var rows = new List<DiscoveryRow>();
        var capped = new List<Guid>();
        var ticked = 0;

        // A site counts against the allowance in list order, so the earliest wanted sites win the
        // seats; a site that discovery left out by licence is wanted again and competes like an
        // enabled one.
        foreach (var site in result.Sites)
        {
            // A site discovery did not want keeps its databases' own ticks; a site beyond the
            // allowance starts with none of its databases ticked.
            var wantedByDiscovery = site.Enabled || site.LeftOutByLicence;
            // With an allowance of 2 and three wanted sites, the first two are ticked and the
            // third is recorded as capped.
            var insideAllowance = wantedByDiscovery &&
                (siteAllowance is null || ticked < siteAllowance.Value);

            if (wantedByDiscovery && !insideAllowance)
                capped.Add(site.Id);
            if (insideAllowance)
                ticked++;

            rows.Add(new DiscoveryRow(
                site.Name,
                site.DocRoot is null ? site.RootPath : "public_html",
                insideAllowance, false, site.Id));

            foreach (var database in site.Databases)
            {
                var label = database.DatabaseName is null
                    ? "database (config found, not read)"
                    : "database " + database.DatabaseName;
                rows.Add(new DiscoveryRow(
                    database.Label, label, database.Enabled && (insideAllowance || !wantedByDiscovery), true, database.Id));
            }
        }

        var headline = "Found " + Plural(result.Sites.Count, "site") + ", " +
                       Plural(result.DatabaseCount, "database");

        var viewModel = new DiscoveryViewModel(
            "Discovered on " + profile.Name, headline, result.Notes, rows)
        {
            SiteAllowance = siteAllowance,
        };
        // The capped list must be filled before the cap note is set, since the note is only shown
        // while IsCapped is true.
        viewModel._cappedByLicence.AddRange(capped);
        viewModel.SetCapNote(capNote);
        return viewModel;
    }

    /// <summary>
    /// The discovery after a server walk. Each database and each server-wide extra starts
    /// ticked as the discovered server has it. <paramref name="note"/> is added to the Notes.
    /// </summary>
    public static DiscoveryViewModel ForServer(ConnectionProfile profile, ServerDiscoveryResult result,
        string? note = null)
    {
        var server = result.Server;
        var rows = new List<DiscoveryRow>();

        foreach (var database in server.Databases)
        {
            var engine = database.Engine switch
            {
                DatabaseEngine.Postgres => "Postgres database",
                DatabaseEngine.Sqlite => "SQLite: " + string.Join(", ", database.SqlitePaths),
                _ => database.LastTableCount is { } tables
                    ? $"MariaDB database, {tables} tables"
                    : "MariaDB database",
            };
            rows.Add(new DiscoveryRow(database.Label, engine, database.Enabled, false, database.Id));
        }

        rows.Add(new DiscoveryRow("MariaDB users and grants",
            "mariadb-dump --system=users", server.DumpMariaDbUsers, false, UsersOption));
        rows.Add(new DiscoveryRow("Postgres globals",
            "pg_dumpall --globals-only", server.DumpPostgresGlobals, false, GlobalsOption));
        rows.Add(new DiscoveryRow("System info",
            "packages, units, crontab, firewall, nginx -T", server.CollectSystemInfo, false, SystemInfoOption));
        rows.Add(new DiscoveryRow("Root file system",
            "tar of / minus pseudo file systems, caches and raw database folders",
            server.ArchiveFileSystem, false, RootFileSystemOption));

        var notes = note is null ? result.Notes : [.. result.Notes, note];
        return new DiscoveryViewModel(
            "Discovered on " + profile.Name,
            result.Headline + (server.Inventory?.OsName is { } os ? " (" + os + ")" : string.Empty),
            notes, rows);
    }

    /// <summary>
    /// Apply a new site allowance and the cap note to a discovery already on screen.
    /// </summary>
    public void Retick(int? siteAllowance, string? capNote)
    {
        SiteAllowance = siteAllowance;

        // Tick the capped sites again, in order, while the new allowance has room. A capped
        // site that is no longer on screen is dropped from the list.
        var sitesNowChecked = Rows.Count(r => r is { IsChild: false, Tag: Guid, IsChecked: true });
        // Iterates over a copy because ids are removed from the list inside the loop.
        foreach (var id in _cappedByLicence.ToList())
        {
            // A null allowance never stops the loop, so every capped site still on screen is
            // ticked again.
            if (siteAllowance is not null && sitesNowChecked >= siteAllowance.Value)
                break;

            var index = IndexOfSite(id);
            if (index < 0)
            {
                _cappedByLicence.Remove(id);
                continue;
            }

            Rows[index].IsChecked = true;
            // Child rows follow their site directly, so the run of IsChild rows after the site's
            // index is that site's databases.
            for (var child = index + 1; child < Rows.Count && Rows[child].IsChild; child++)
                Rows[child].IsChecked = true;
            sitesNowChecked++;
            _cappedByLicence.Remove(id);
        }

        SetCapNote(capNote);
        // IsCapped is computed from the list, so the change is raised by hand.
        OnPropertyChanged(nameof(IsCapped));
    }

    /// <summary>The discovered sites with the ticks applied.</summary>
    public IReadOnlyList<Site> ApplyToSites(IReadOnlyList<Site> discovered)
    {
        // Site ids and database ids share one dictionary; a duplicate id across rows would make
        // ToDictionary throw.
        var ticks = Rows.Where(r => r.Tag is Guid).ToDictionary(r => (Guid)r.Tag, r => r.IsChecked);

        var sitesTicked = 0;
        var sites = new List<Site>(discovered.Count);
        foreach (var site in discovered)
        {
            // A site missing from the rows keeps its discovered Enabled flag, and a site still
            // capped counts as ticked so it is marked LeftOutByLicence rather than dropped
            // silently.
            var ticked = ticks.GetValueOrDefault(site.Id, site.Enabled) || _cappedByLicence.Contains(site.Id);
            // The allowance is applied again here in discovery order, so a row ticked by hand
            // beyond the allowance is saved as left out by licence, not enabled.
            var inside = ticked && (SiteAllowance is null || sitesTicked < SiteAllowance.Value);
            if (inside)
                sitesTicked++;

            sites.Add(site with
            {
                Enabled = inside,
                LeftOutByLicence = ticked && !inside,
                Databases = site.Databases
                    .Select(d => d with { Enabled = ticks.GetValueOrDefault(d.Id, d.Enabled) })
                    .ToList(),
            });
        }
        return sites;
    }

    /// <summary>The discovered server with the ticks applied.</summary>
    public Server ApplyToServer(Server discovered)
    {
        var ticks = Rows.Where(r => r.Tag is Guid).ToDictionary(r => (Guid)r.Tag, r => r.IsChecked);
        // An option whose row is not on screen, as after a site discovery, keeps the server's
        // current value.
        bool OptionTicked(string key, bool current) =>
            Rows.FirstOrDefault(r => Equals(r.Tag, key))?.IsChecked ?? current;

        return discovered with
        {
            Databases = discovered.Databases
                .Select(d => d with { Enabled = ticks.GetValueOrDefault(d.Id, d.Enabled) })
                .ToList(),
            DumpMariaDbUsers = OptionTicked(UsersOption, discovered.DumpMariaDbUsers),
            DumpPostgresGlobals = OptionTicked(GlobalsOption, discovered.DumpPostgresGlobals),
            CollectSystemInfo = OptionTicked(SystemInfoOption, discovered.CollectSystemInfo),
            ArchiveFileSystem = OptionTicked(RootFileSystemOption, discovered.ArchiveFileSystem),
        };
    }

    private int IndexOfSite(Guid id)
    {
        for (var i = 0; i < Rows.Count; i++)
            if (!Rows[i].IsChild && Rows[i].Tag is Guid g && g == id)
                return i;
        return -1;
    }

    private void SetCapNote(string? capNote)
    {
        // Removes the previous cap note first so Retick never leaves two cap notes in Notes.
        if (_capNote is not null) Notes.Remove(_capNote);
        // A cap note is shown only while some site is capped; when nothing is capped the note is
        // dropped even if one is passed.
        _capNote = IsCapped ? capNote : null;
        if (_capNote is not null) Notes.Add(_capNote);
        OnPropertyChanged(nameof(HasNotes));
    }

    /// <summary>
    /// Only a count of exactly 1 stays singular, so 0 gives "0 sites".
    /// </summary>
    private static string Plural(int count, string noun) => $"{count} {noun}{(count == 1 ? "" : "s")}";
}

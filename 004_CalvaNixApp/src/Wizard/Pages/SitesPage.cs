/*
 * A wizard page that lists each hosting account with the websites and databases found on it. It
 * also lets the person untick, add or re-search entries. On entry it syncs one SiteGroup per
 * stored profile, then searches each group that has not been searched yet, one account after
 * another, while Next is disabled. Licence checks cap what is ticked, both for sites added by hand
 * and after a new key is entered. ApplyAsync only passes each group's discovery result to the
 * discovery service; it never starts a backup.
 */
using System.Collections.ObjectModel;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Engine.Discovery;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>Finds each account's websites and their databases, and lets the person untick what they do not want backed up.</summary>
/// <remarks>
/// One boundary: it may look around and record what it found, but it never backs up. That is the last
/// step, on its own page.
/// </remarks>
public sealed partial class SitesPage : WizardPage
{
    private readonly ProfileStore _profiles;
    private readonly BackupCatalogStore _catalog;
    private readonly IDiscoveryService _discovery;
    private readonly IDialogService _dialogs;
    private readonly ILogger<SitesPage> _logger;
    private readonly CalvaNix.App.Services.ILicenseService? _license;

    [ObservableProperty]
    private bool _isWorking;

    [ObservableProperty]
    private string? _summary;

    [ObservableProperty]
    private bool _isCapped;

    public ObservableCollection<SiteGroup> Groups { get; } = new();

    /// <summary>
    /// OnEnter returns void, so the search it starts is kept here for anything that needs to await
    /// it.
    /// </summary>
    public Task Running { get; private set; } = Task.CompletedTask;

    public SitesPage(ProfileStore profiles, BackupCatalogStore catalog, IDiscoveryService discovery,
                     IDialogService dialogs, ILogger<SitesPage> logger,
                     CalvaNix.App.Services.ILicenseService? license = null)
    {
        _license = license;
        _profiles = profiles;
        _catalog = catalog;
        _discovery = discovery;
        _dialogs = dialogs;
        _logger = logger;
    }

    public override string Key => "sites";

    public override string Title => "Your websites";

    public override string RailTitle => "Websites";

    public override string Lead =>
        "The app looks through each account for websites and the databases they use. Everything it finds " +
        "is ticked; untick anything you do not want backed up. Databases are copied on the host itself, so " +
        "their passwords never leave it.";

    /// <summary>True when there are no accounts to look through.</summary>
    public new bool HasNoAccounts => Groups.Count == 0;

    /// <summary>
    /// Completion comes from the shared setup state rather than from this page's groups.
    /// </summary>
    public override bool IsComplete(SetupState state) => state.HasAnythingToBackUp;

    public override void OnEnter(SetupState state)
    {
        var accounts = _profiles.All;

        // Groups whose profile has been deleted are removed. Groups that already exist stay as
        // they are, so their results and unticks survive leaving the page and coming back.
        foreach (var gone in Groups.Where(g => accounts.All(p => p.Id != g.Profile.Id)).ToList())
        {
            Groups.Remove(gone);
        }

        foreach (var account in accounts.Where(p => Groups.All(g => g.Profile.Id != p.Id)))
        {
            Groups.Add(new SiteGroup(account));
        }

        OnPropertyChanged(nameof(HasNoAccounts));

        // This is not awaited, so entering the page returns at once while the search runs.
        Running = DiscoverPendingAsync();
    }

    /// <summary>
    /// Looks through the accounts that have not been looked through yet, one after another, so the words on
    /// screen say what is happening to which account.
    /// </summary>
    /// <returns>The search.</returns>
    public async Task DiscoverPendingAsync()
    {
        IsWorking = true;
        CanNext = false;

        try
        {
            // A group is skipped once it has a result, an error or any hand-added site. Clearing a
            // group is what makes it eligible again.
            foreach (var group in Groups.Where(g => g.Result == null && g.Error == null && g.ByHand == 0).ToList())
            {
                await DiscoverGroupAsync(group);
            }
        }
        finally
        {
            // The finally block re-enables Next and refreshes the summary even when a search
            // throws, for example on cancellation.
            IsWorking = false;
            CanNext = true;
            UpdateSummary();
        }
    }

    [RelayCommand]
    private async Task LookAgainAsync(SiteGroup? group)
    {
        // A null group means look again at every account.
        if (group == null)
        {
            foreach (var each in Groups)
            {
                each.Clear();
            }
        }
        else
        {
            group.Clear();
        }

        await DiscoverPendingAsync();
    }

    [RelayCommand]
    private async Task AddByHandAsync(SiteGroup? group)
    {
        if (group == null)
        {
            return;
        }

        var site = await _dialogs.AddSiteAsync(group.Profile);
        if (site == null)
        {
            return;
        }

        string? cap = null;
        // When there is no licence service, Admit is never called, cap stays null and the site is
        // kept unchanged. Otherwise Admit may return a changed site together with a note
        // explaining the cap.
        site = _license?.Admit(site, out cap) ?? site;
        // Hand-added sites are stored in the catalogue at once, not in ApplyAsync.
        _catalog.UpsertSite(site);
        group.AddByHand(site);
        // The error is cleared, for example the "file access only" message. Because ByHand is now
        // non-zero, later searches will skip this group.
        group.Error = null;
        if (cap != null) { group.Notes.Add(cap); group.OnNotesChanged(); }
        UpdateSummary();
        _logger.LogInformation("Wizard: site {Site} added by hand on {Name}", site.Name, group.Name);
    }

    /// <summary>Lets the person enter a licence key, then re-ticks what is shown to the new allowance.</summary>
    [RelayCommand]
    private async Task EnterKeyAsync()
    {
        // Nothing changes unless a licence service exists and the dialog reports success.
        if (_license is null || !await _dialogs.ShowLicenseAsync()) return;

        foreach (var group in Groups.Where(g => g.Result != null))
        {
            // Each found list is re-ticked up to that account's allowance under the new licence
            // state.
            group.Result!.ViewModel.Retick(_license.Allowance(group.Profile.Id),
                                           CalvaNix.App.Infrastructure.LicenseWords.CapNote(_license.State));
            group.RefreshNotes();
        }
        UpdateSummary();
    }

    /// <summary>
    /// Records what was found here. This page never backs anything up.
    /// </summary>
    public override Task<bool> ApplyAsync(Action<string> report, CancellationToken cancellationToken)
    {
        // Only groups with a discovery result are saved. The report callback names each account
        // while it is saved, and the cancellation token is not used.
        foreach (var group in Groups.Where(g => g.Result != null))
        {
            report($"Saving the list for {group.Name}…");
            _discovery.Apply(group.Result!);
        }

        UpdateSummary();
        return Task.FromResult(true);
    }

    private async Task DiscoverGroupAsync(SiteGroup group)
    {
        group.IsWorking = true;
        group.Error = null;
        group.Headline = "Looking…";

        try
        {
            // Each progress line from the search replaces the group's headline. The search is
            // passed CancellationToken.None, so it cannot be cancelled from here.
            var found = await _discovery.DiscoverAsync(group.Profile, line => group.Headline = line,
                                                       CancellationToken.None);

            // A null result means the account cannot be searched, so the group offers hand entry
            // instead.
            if (found == null)
            {
                group.Headline = null;
                group.Error = "This account offers file access only, so its websites cannot be listed " +
                              "automatically. Add each one by hand, or set the account up with secure " +
                              "access (More choices on the previous page).";
                group.CanAddByHand = true;
                return;
            }

            group.Load(found);
        }
        catch (Exception ex) when (ex is not System.OperationCanceledException)
        {
            var plain = PlainError.From(ex);
            group.Headline = null;
            group.Error = plain.Line;
            _logger.LogWarning("Wizard: discovery on {Name} failed: {Technical}", group.Name, plain.Technical);
        }
        finally
        {
            group.IsWorking = false;
        }
    }

    /// <summary>
    /// Hand-added sites add to the website count but not to the database count. For example, 3
    /// found sites plus 1 added by hand, 2 databases and 2 accounts give four websites and two
    /// databases on two accounts.
    /// </summary>
    private void UpdateSummary()
    {
        IsCapped = Groups.Any(g => g.Result?.ViewModel.IsCapped == true);

        var sites = Groups.Sum(g => g.Result?.Sites?.Sites.Count ?? 0) + Groups.Sum(g => g.ByHand);
        var databases = Groups.Sum(g => g.Result?.Sites?.DatabaseCount ?? 0);
        var servers = Groups.Count(g => g.Result?.IsServer == true);
        var accounts = Groups.Count;

        // With no accounts the summary is null. If there are accounts but no sites or servers, the
        // text says nothing has been found yet.
        if (sites + servers == 0)
        {
            Summary = accounts == 0 ? null : "Nothing found yet.";
            return;
        }

        var parts = new List<string>();
        if (sites > 0)
        {
            parts.Add($"{SiteDiscoveryResult.Count(sites, "website")} and {SiteDiscoveryResult.Count(databases, "database")}");
        }

        if (servers > 0)
        {
            parts.Add(SiteDiscoveryResult.Count(servers, "server"));
        }

        Summary = $"{string.Join(", ", parts)} on {SiteDiscoveryResult.Count(accounts, "account")}.";
    }
}

/*
 * Offers an optional wizard step that lists the catalog's sites with a known connection and opens
 * Insta sync settings for the chosen one. OnEnter rebuilds the list from the backup catalog,
 * pairing each site with its profile, then selects the first entry. That selection decides whether
 * the set-up command can run. The page reports itself complete regardless, so moving on never
 * depends on it.
 */
using System.Collections.ObjectModel;
using CalvaNix.App.Services;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>A site offered for Insta sync, with the connection it uses.</summary>
public sealed record SiteChoice(ConnectionProfile Profile, Site Site)
{
    public string Name => Site.Name;
}

/// <summary>
/// Insta sync is an advanced save-to-site feature, not something a first setup needs: it is
/// offered once a site exists, and Next never asks for it.
/// </summary>
public sealed partial class InstaSyncPage : WizardPage
{
    private readonly ProfileStore _profiles;
    private readonly BackupCatalogStore _catalog;
    private readonly ISyncService _sync;
    private readonly ILogger<InstaSyncPage> _logger;

    public InstaSyncPage(ProfileStore profiles, BackupCatalogStore catalog, ISyncService sync, ILogger<InstaSyncPage> logger)
    {
        _profiles = profiles;
        _catalog = catalog;
        _sync = sync;
        _logger = logger;
    }

    public override string Key => "instasync";
    public override string Title => "Insta sync (optional)";
    public override string RailTitle => "Insta sync";

    public override string Lead =>
        "Insta sync is for people who edit a website's files on this PC: every save goes " +
        "straight to the site, and the old version on the site is kept so any push can be " +
        "undone. It is not a backup, and most people never need it. Next moves on without " +
        "setting anything up, which is the right choice until the first backup has run.";

    public string Later => "Later: right-click a website in the Sites list and choose Insta sync settings.";

    public IReadOnlyList<string> Points { get; } =
    [
        "You keep editing in your usual folder on this PC; nothing is ever added to or changed in that folder.",
        "Each save goes to the site after a short pause, as one batch; build output and tool folders are skipped.",
        "Before a file on the site is replaced, its old version is kept, so every push can be undone from History.",
    ];

    public ObservableCollection<SiteChoice> Sites { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SetUpCommand))]
    private SiteChoice? _selectedSite;

    /// <summary>
    /// Not raised automatically when Sites changes; OnEnter raises it after filling the list.
    /// </summary>
    public bool HasSites => Sites.Count > 0;

    /// <summary>
    /// Always complete, because the step is optional and needs nothing set.
    /// </summary>
    public override bool IsComplete(SetupState state) => true;

    public override void OnEnter(SetupState state)
    {
        // Clearing first keeps re-entering the page from adding the same sites twice.
        Sites.Clear();
        foreach (Site site in _catalog.Sites.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Sites whose connection profile is not found are left out, since setting up needs the
            // profile.
            var profile = _profiles.Find(site.ConnectionId);
            if (profile is not null) Sites.Add(new SiteChoice(profile, site));
        }
        // This is null when no site qualified, which leaves the set-up command disabled.
        SelectedSite = Sites.FirstOrDefault();
        OnPropertyChanged(nameof(HasSites));
    }

    [RelayCommand(CanExecute = nameof(CanSetUp))]
    private async Task SetUpAsync()
    {
        var choice = SelectedSite;
        // Guards the case where the command runs while nothing is selected.
        if (choice is null) return;

        await _sync.EditProfileAsync(choice.Profile, choice.Site);
        // The log line is written only after the settings call has finished.
        _logger.LogInformation("Wizard: Insta sync profile opened for {Site}", choice.Name);
    }

    /// <summary>
    /// Backs the command's CanExecute and is re-read whenever SelectedSite changes.
    /// </summary>
    private bool CanSetUp => SelectedSite is not null;
}

/*
 * Drives the first-run screen that creates a new backup repository or opens an existing one with a
 * passphrase, optionally adding a second copy in a cloud-synced folder. The constructor seeds the
 * local path and offsite defaults from the repository layout, saved settings and detected sync
 * roots, then hands both locations to the Recovery Kit view model. Passphrase, offsite and
 * acknowledgement fields each re-evaluate CanCreate, which gates CreateAsync. CreateAsync always
 * builds the local repository before the offsite copy, and records the kit acknowledgement in
 * settings only after both succeed.
 */
using System.IO;
using CalvaNix.App.Services;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.Offsite;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// First-run setup: choose the repository format (creates it) or connect to an
/// existing one (same passphrase + store ⇒ restic sees the same on-disk
/// repository — "second PC joins"). Creation is blocked until the Recovery Kit
/// has been copied or saved.
/// </summary>
public sealed partial class RepositorySetupViewModel : ObservableObject
{
    private readonly RepositorySetup _setup;
    private readonly SettingsStore _settings;
    private readonly IDialogService _dialogs;
    private readonly ILogger<RepositorySetupViewModel> _logger;

    public RepositorySetupViewModel(
        RepositorySetup setup,
        SettingsStore settings,
        ProfileStore profiles,
        IDialogService dialogs,
        Func<IReadOnlyList<SyncRoot>> syncRoots,
        ILogger<RepositorySetupViewModel> logger,
        ILicenseService? license = null)
    {
        _setup = setup;
        _settings = settings;
        _dialogs = dialogs;
        _logger = logger;

        // Layout can be null when no backup folder is configured; the path then becomes a hint
        // text and CanCreate stays false.
        var layout = setup.Layout;
        LocalRepoPath = layout?.LocalRepo ?? "(choose a backup folder in Settings first)";
        RepositoryExists = layout?.LocalRepoExists ?? false;
        SyncRootsFound = syncRoots();

        // The offsite default is the saved folder if any, else a location proposed inside the
        // first detected sync root, else empty.
        _offsiteFolder = settings.Current.OffsiteFolder
                         ?? (SyncRootsFound.Count > 0
                             ? RepositoryLayout.ProposeOffsite(SyncRootsFound[0].Path)
                             : string.Empty);
        // Skipping starts enabled only when nothing is saved and no sync root was found, so an
        // empty folder does not block creation.
        _skipOffsite = settings.Current.OffsiteFolder is null && SyncRootsFound.Count == 0;

        Kit = new RecoveryKitViewModel(dialogs, settings, profiles, license);
        // Any new non-null kit status is copied into this screen's Status line.
        Kit.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Kit.Status) && Kit.Status is { } s) Status = s;
        };
        // The backing fields were set directly, so their change hooks did not run; the kit needs
        // this first update by hand.
        RefreshKit();
    }

    public RecoveryKitViewModel Kit { get; }

    /// <summary>
    /// A skipped offsite copy reaches the kit as null, not as the folder still held in
    /// OffsiteFolder.
    /// </summary>
    private void RefreshKit() => Kit.Update(LocalRepoPath, SkipOffsite ? null : OffsiteFolder);

    public string LocalRepoPath { get; }
    public bool RepositoryExists { get; }
    public IReadOnlyList<SyncRoot> SyncRootsFound { get; }

    public string Title =>
        RepositoryExists ? "Open your backups" : "Set up your backups";

    public string Intro => RepositoryExists
        ? "Backups already exist in the backup folder. Enter their key (from your recovery sheet) to use them on this PC."
        : "Your backups are locked with a key only you know. Pick one, choose where the second copy goes, and print the recovery sheet.";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PassphraseError)), NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string passphrase = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PassphraseError)), NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string confirmation = string.Empty;

    /// <summary>
    /// Both fields blank shows no error, so an untouched form is not flagged; CanCreate still
    /// validates them itself.
    /// </summary>
    public string? PassphraseError =>
        Passphrase.Length == 0 && Confirmation.Length == 0
            ? null
            : PassphraseStore.Validate(Passphrase, Confirmation);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(OffsiteError)), NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string _offsiteFolder = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(OffsiteError)), NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private bool _skipOffsite;

    partial void OnOffsiteFolderChanged(string value) => RefreshKit();

    partial void OnSkipOffsiteChanged(bool value) => RefreshKit();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private bool _kitAcknowledged;

    public string? OffsiteError
    {
        get
        {
            // Checks run in order and only the first problem is reported; skipping clears every
            // offsite message.
            if (SkipOffsite) return null;
            if (string.IsNullOrWhiteSpace(OffsiteFolder)) return "Choose the cloud folder for the second copy, or skip it for now.";
            if (OffsiteOverlapsLocal) return "The second copy must not be inside the backup folder (or contain it).";
            // This last case is only a warning: CanCreate does not test sync-root ownership, so
            // creation stays possible.
            if (SyncRoots.Owning(OffsiteFolder, SyncRootsFound) is null)
                return "That folder is not inside a cloud app's folder, so the copy would never leave this PC. Allowed, but then it is not a second copy.";
            return null;
        }
    }

    private bool OffsiteOverlapsLocal
    {
        get
        {
            var layout = _setup.Layout;
            // A throwaway layout with the candidate folder reuses the layout's overlap test; with
            // no layout or a blank folder there is no overlap.
            return layout is not null
                   && !string.IsNullOrWhiteSpace(OffsiteFolder)
                   && new RepositoryLayout(layout.BackupRoot, OffsiteFolder).OffsiteOverlapsLocal;
        }
    }

    [RelayCommand]
    private void BrowseOffsite()
    {
        var picked = _dialogs.BrowseForFolder("Choose the cloud folder for the second copy");
        if (picked is not null)
        {
            // The picked folder is passed through ProposeOffsite rather than used as is, and
            // choosing one turns skipping off.
            OffsiteFolder = RepositoryLayout.ProposeOffsite(picked);
            SkipOffsite = false;
        }
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private bool isWorking;

    /// <summary>Advisory/error line shown under the actions (e.g. "bad passphrase").</summary>
    [ObservableProperty] private string? error;

    /// <summary>
    /// Calls Validate directly because PassphraseError hides problems while both fields are empty.
    /// </summary>
    public bool CanCreate =>
        !IsWorking
        && _setup.Layout is not null
        && PassphraseStore.Validate(Passphrase, Confirmation) is null
        && (SkipOffsite
            || (!string.IsNullOrWhiteSpace(OffsiteFolder)
                && !OffsiteOverlapsLocal))
        && KitAcknowledged;

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        IsWorking = true;
        Error = null;
        try
        {
            // The same CreateLocalAsync call serves both cases; only the status text differs, and
            // a wrong key for existing backups surfaces as ResticPasswordException.
            Status = RepositoryExists ? "Checking the passphrase…" : "Creating the local repository…";
            await _setup.CreateLocalAsync(Passphrase, CancellationToken.None);

            if (!SkipOffsite)
            {
                Status = "Creating the second copy…";
                await _setup.CreateOffsiteAsync(OffsiteFolder, CancellationToken.None);
            }

            // The acknowledgement time is stored only once every step succeeded, so a failed run
            // leaves settings untouched.
            _settings.Update(s => s with { RecoveryKitAcknowledgedAt = DateTimeOffset.UtcNow });
            Status = "Done.";
            Completed = true;
            _logger.LogInformation("Repository set up at {Local}; offsite {Offsite}",
                LocalRepoPath, SkipOffsite ? "skipped" : OffsiteFolder);
        }
        catch (ResticPasswordException)
        {
            // A wrong key gets a fixed message and no log entry.
            Error = "That key does not open the existing backups.";
        }
        catch (ResticException ex)
        {
            Error = ex.Message;
            _logger.LogError(ex, "Repository setup failed");
        }
        catch (InvalidOperationException ex)
        {
            // Shown to the user without logging.
            Error = ex.Message;
        }
        finally
        {
            // Clearing IsWorking re-evaluates CreateCommand, so the button comes back after
            // success or failure.
            IsWorking = false;
        }
    }

    [ObservableProperty] private string status = string.Empty;
    /// <summary>
    /// Set true only at the end of a fully successful CreateAsync.
    /// </summary>
    [ObservableProperty] private bool completed;
}

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.App.ViewModels;
using CalvaNix.Core.Model;
using CalvaNix.Core.Secrets;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.Repo;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>
/// The hosting account.  The typed form is the normal path (a host and a username); a
/// host already listed in an SSH config collapses to a one-tick import row above it.  One account
/// is enough to continue; the advanced fields are shown on demand.
///
/// Account state lives on the machine: the profile file and the secret store, both already the app's
/// (<see cref="ConnectionProfile"/> and <see cref="ISecretStore"/>).
/// </summary>
public sealed partial class AccountPage : WizardPage
{
    private readonly ProfileStore _profiles;
    private readonly ConnectionAdoption _adoption;
    private readonly BackupCatalogStore _catalog;
    private readonly ISecretStore _secrets;
    private readonly IDiscoveryService _discovery;
    private readonly ILogger<AccountPage> _logger;

    /// <summary>
    /// The profile of the last typed attempt, kept for "Add anyway"; a second "Test and add" for a
    /// different host discards the earlier one's secrets if they were new.
    /// </summary>
    private ConnectionProfile? _pending;

    public AccountPage(
        ProfileStore profiles,
        BackupCatalogStore catalog,
        ISecretStore secrets,
        IDiscoveryService discovery,
        ConnectionEditorViewModel editor,
        ImportSshConfigViewModel import,
        ILogger<AccountPage> logger,
        ConnectionAdoption? adoption = null)
    {
        // Adoption is optional; when null, AdoptAsync hands back the profile unchanged.
        _adoption = adoption!;
        _profiles = profiles;
        _catalog = catalog;
        _secrets = secrets;
        _discovery = discovery;
        _logger = logger;
        Editor = editor;
        Import = import;

        // Starts the form empty; the page cannot go on until an account exists.
        Editor.Load(null);
        CanNext = false;
    }

    public override string Key => "account";
    public override string Title => "Your hosting account";
    public override string RailTitle => "Hosting account";
    public override string Lead =>
        "The app signs in to your hosting account the way a file-transfer program does and reads "
        + "your websites from there; it never changes anything on the host. Add every account you "
        + "want backed up. One is enough to start, and more can be added here or later from the "
        + "Sites list.";

    public ConnectionEditorViewModel Editor { get; }
    public ImportSshConfigViewModel Import { get; }
    public ObservableCollection<AccountRow> Accounts { get; } = new();

    // --- Import roster ---------------------------------------------------------------------------

    public bool HasImportCandidates => Import.Candidates.Count > 0;
    public bool HasAccounts => Accounts.Count > 0;

    /// <summary>
    /// The typed form and the import roster are mutually exclusive: a config candidate collapses
    /// the form (STYLE.md, details on demand).  Both can still be on screen at once through the
    /// disclosure links, so the page hides whichever is not in use.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTyped))]
    private bool _showImport;
    [ObservableProperty] private bool _showAdvanced;

    public bool ShowTyped => !ShowImport;

    // --- Accounts --------------------------------------------------------------------------------

    public string AddHeading => Accounts.Count == 0 ? "Add a hosting account" : "Add another account";

    /// <summary>One account is enough to continue (the ruling); the form stays for more.</summary>
    public override bool IsComplete(SetupState state) => state.Accounts > 0;

    public override void OnEnter(SetupState state)
    {
        // Rebuilt from the profile store on every entry, so rows always match what is saved and
        // never duplicate.
        Accounts.Clear();
        foreach (var profile in _profiles.All)
            Accounts.Add(RowFor(profile));

        Import.Load();
        OnPropertyChanged(nameof(HasImportCandidates));
        // The import roster opens only while some config host is not yet imported; otherwise the
        // typed form shows.
        ShowImport = Import.Candidates.Any(c => !c.AlreadyImported);
        Refresh();
    }

    /// <summary>
    /// Phrased for someone picking an account, not reading a probe log: an account exposes the
    /// file side; the exec side is what "desktop do its own uploads" costs (UPLOADS.md).
    /// </summary>
    public static string Describe(CapabilitySet capabilities)
    {
        if (!capabilities.HasDomainsLayout)
            return capabilities.Exec
                ? "Connected. This looks like a server; what is on it is read on the next page."
                : "Connected, with file access only: websites must be added by hand on the next page.";

        return "Connected. This is a hosting account; its websites are read on the next page.";
    }

    // --- Commands --------------------------------------------------------------------------------

    private bool CanWork => !IsWorking;
    /// <summary>
    /// Needs a failed attempt with a profile still held; FormFailed and IsWorking notify this
    /// command, but _pending does not, so it is set before those flags change.
    /// </summary>
    private bool CanAddAnyway => FormFailed && _pending is not null && !IsWorking;

    [ObservableProperty] private string? _formResult;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddAnywayCommand))]
    private bool _formFailed;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddTypedCommand), nameof(AddAnywayCommand), nameof(ImportTickedCommand))]
    private bool _isWorking;
    [ObservableProperty] private string? _importResult;

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task AddTypedAsync()
    {
        var profile = Editor.Build();
        if (profile is null)
            return;

        // Only a different profile Id counts as a new attempt; retrying the same account keeps its
        // secrets, since they are stored again just below.
        if (_pending is not null && _pending.Id != profile.Id)
            Editor.DiscardSecretsIfNew(_pending);

        _pending = profile;
        // Secrets are stored before the test because adoption and the probe read them from the
        // store, not from the form.
        Editor.StoreSecrets(profile);
        FormFailed = false;
        FormResult = "Connecting…";
        IsWorking = true;
        Refresh();

        try
        {
            // Adoption first (DISCOVERY.md): a root-owned account still needs its one-time setup
            // while the password is in hand, and the residence assertion (TRANSPORT.md) sits in the
            // path before the desktop reads, writes or deletes anything remote.
            profile = await AdoptAsync(profile);
            // The adopted profile replaces the pending one, so a failed test followed by "Add
            // anyway" stores the adopted version rather than the one typed.
            _pending = profile;

            var tested = await _discovery.TestAsync(profile, CancellationToken.None);
            _profiles.Upsert(tested);
            Accounts.Add(RowFor(tested));
            // Cleared only after the profile is saved and listed, so any failure above leaves it
            // available to "Add anyway".
            _pending = null;

            FormResult = null;
            ResetForm();
            _logger.LogInformation("Wizard: added account {Name}", tested.Name);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var error = PlainError.From(ex);
            FormResult = error.Line;
            FormFailed = true;
            _logger.LogWarning("Wizard: test of {Host} failed: {Technical}", profile.Host, error.Technical);
        }
        finally
        {
            IsWorking = false;
            Refresh();
        }
    }

    /// <summary>
    /// The shared code path: <see cref="ConnectionAdoption"/> asserts residence and forces the
    /// setup flag when the account looks unset, leaving it alone once asserted (TRANSPORT.md).
    /// </summary>
    private async Task<ConnectionProfile> AdoptAsync(ConnectionProfile profile) =>
        _adoption is null ? profile : await _adoption.AdoptAsync(profile, CancellationToken.None);

    /// <summary>
    /// Fault path only: a test that fails while the account is reachable and authenticates is
    /// usually something discovery can ride out (no listing), and refusing the account outright
    /// would be worse than carrying it with an honest <see cref="ConnectionProfile.Capabilities"/>
    /// the user can decide by.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddAnyway))]
    private void AddAnyway()
    {
        if (_pending is null)
            return;

        _profiles.Upsert(_pending);
        Accounts.Add(new AccountRow(_pending) { Status = "Added without a test; the next page tries again." });
        _logger.LogInformation("Wizard: added account {Name} without a test", _pending.Name);
        _pending = null;
        FormResult = null;
        FormFailed = false;
        ResetForm();
        Refresh();
    }

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task ImportTickedAsync()
    {
        // Hosts already imported are skipped even if still ticked, so a second run never adds
        // duplicates.
        var ticked = Import.Candidates.Where(c => c.Selected && !c.AlreadyImported).ToList();
        if (ticked.Count == 0)
        {
            ImportResult = "Tick at least one host.";
            return;
        }

        IsWorking = true;
        ImportResult = null;
        Refresh();
        try
        {
            foreach (var candidate in ticked)
            {
                try
                {
                    var profile = candidate.Profile;

                    // A host the config left passphrase-protected: the key file itself is on disk, but
                    // ssh-config.md promises no passphrase is ever read or managed, so the one the user
                    // supplies here is stored like any other account's--on this machine only.
                    if (candidate.NeedsPassword && candidate.Password.Length > 0)
                        _secrets.Set(profile.PasswordRef, candidate.Password);

                    profile = await AdoptAsync(profile);
                    // Saved before testing so the account is kept even when its test fails; the row
                    // shows the failure instead.
                    _profiles.Upsert(profile);
                    var row = new AccountRow(profile);
                    Accounts.Add(row);
                    // Hosts are tested one after another; a failure is caught inside the row test, so
                    // the loop goes on to the next host.
                    await TestRowCoreAsync(row);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    var error = PlainError.From(ex);
                    ImportResult = error.Line;
                    _logger.LogWarning("Wizard: import of {Host} failed: {Technical}", candidate.Profile.Host, error.Technical);
                }
                finally
                {
                    // Cleared after each host so the typed password does not stay in the candidate.
                    candidate.Password = string.Empty;
                }
            }

            // Reloaded so newly imported hosts come back marked as imported and drop out of the
            // roster.
            Import.Load();
            OnPropertyChanged(nameof(HasImportCandidates));
            ShowImport = Import.Candidates.Any(c => !c.AlreadyImported);
        }
        finally
        {
            IsWorking = false;
            Refresh();
        }
    }

    /// <summary>
    /// Test (or re-test) one account from the list.  The row owns its own state, so a slow or
    /// failing host does not freeze the rest of the page.
    /// </summary>
    [RelayCommand]
    private Task TestRowAsync(AccountRow? row) => row is null ? Task.CompletedTask : TestRowCoreAsync(row);

    [RelayCommand]
    private void Remove(AccountRow? row)
    {
        if (row is null)
            return;

        // The catalog entries go first, while the profile Id still names a stored profile.
        _catalog.RemoveConnection(row.Profile.Id);
        _profiles.Remove(row.Profile.Id);
        Accounts.Remove(row);
        _logger.LogInformation("Wizard: removed account {Name}", row.Name);
        Refresh();
    }

    /// <summary>
    /// The typed form behind its disclosure link.  The ticked-import state is left untouched so a
    /// half-made selection is not thrown away by switching; it returns when the link is pressed
    /// again.
    /// </summary>
    [RelayCommand]
    private void SwitchToTyped() => ShowImport = false;

    [RelayCommand]
    private void SwitchToImport() => ShowImport = true;

    // --- Helpers ---------------------------------------------------------------------------------

    private async Task TestRowCoreAsync(AccountRow row)
    {
        row.IsWorking = true;
        row.Status = "Connecting…";
        try
        {
            var tested = await _discovery.TestAsync(row.Profile, CancellationToken.None);
            if (!Accounts.Contains(row))
                return;
            _profiles.Upsert(tested);
            row.Update(tested);
            row.Status = Describe(tested.Capabilities);
            row.Ok = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var error = PlainError.From(ex);
            row.Status = error.Line;
            row.Ok = false;
            _logger.LogWarning("Wizard: test of {Name} failed: {Technical}", row.Name, error.Technical);
        }
        finally
        {
            row.IsWorking = false;
        }
    }

    private AccountRow RowFor(ConnectionProfile profile)
    {
        // Only password accounts with no stored secret need one; key-based accounts never show the
        // password prompt.
        var needsPassword = profile.Auth is AuthMethod.Password && !_secrets.Contains(profile.PasswordRef);
        return new AccountRow(profile)
        {
            NeedsPassword = needsPassword,
            Status = needsPassword
                ? "Password needed: type it and press Save and test."
                : profile.Capabilities is { } c ? Describe(c) : "Not tested yet.",
            Ok = !needsPassword && profile.Capabilities is not null,
        };
    }

    /// <summary>
    /// The escalation for a row whose account kept its name but whose stored password no longer
    /// works (rotated host-side): let the user type a new one and probe just this row, so the rest
    /// of the page is untouched (STYLE.md, error escalation).
    /// </summary>
    [RelayCommand]
    private async Task SavePasswordAndTestAsync(AccountRow? row)
    {
        if (row is null)
            return;

        if (row.Password.Length == 0)
        {
            row.Status = "Type the password first.";
            return;
        }

        // The new password replaces the stored one under the same reference, then the form box is
        // cleared so it is not kept on the row.
        _secrets.Set(row.Profile.PasswordRef, row.Password);
        row.Password = string.Empty;
        // Hidden while the test runs, and shown again only if the test fails.
        row.NeedsPassword = false;
        await TestRowCoreAsync(row);
        row.NeedsPassword = !row.Ok;
    }

    private void ResetForm()
    {
        // Editor.Load(null) alone may not clear every field, so each one is blanked explicitly
        // below.
        Editor.Load(null);
        Editor.Name = string.Empty;
        Editor.Host = string.Empty;
        Editor.Username = string.Empty;
        Editor.PrivateKeyPath = string.Empty;
        Editor.Password = string.Empty;
        Editor.KeyPassphrase = string.Empty;
        Editor.TestResult = null;
        Editor.ValidationMessage = null;
        // Password boxes have no binding, so the view clears them on this event.
        FormReset?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised when the form is cleared, so the view can clear its password boxes, which have no
    /// two-way binding.
    /// </summary>
    public event EventHandler? FormReset;

    private void Refresh()
    {
        // Going on is blocked while any page-level work runs, even if accounts already exist.
        CanNext = Accounts.Count > 0 && !IsWorking;
        OnPropertyChanged(nameof(HasAccounts));
        OnPropertyChanged(nameof(AddHeading));
    }
}

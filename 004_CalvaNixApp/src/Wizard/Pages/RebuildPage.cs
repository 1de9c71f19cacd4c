/*
 * Backs a wizard page that either skips setup from backups or rebuilds it from an existing backup
 * folder. The folder, passphrase and working flag all feed Update, which decides whether Next is
 * enabled. ApplyAsync runs three steps through the rebuild service: inspect the folder, read the
 * settings bundle with the passphrase, then apply it. Each step that fails sets Problem and
 * returns false, and success sets Result from Describe.
 */
using System.Globalization;
using System.Windows.Controls;
using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>
/// "A fresh start, or backups you already have" (ADR-0047). A replacement PC has no settings and no
/// app list, but the backups carry all of it (app-config.bundle), so this page opens
/// them. It reads the repository's metadata first and applies last: the bundle moves
/// into the new backup folder, then the accounts and settings come back. Only the
/// account passwords are typed again.
/// </summary>
public sealed partial class RebuildPage : WizardPage
{
    private readonly IRebuildService _rebuild;
    private readonly IDialogService _dialogs;
    private readonly ILogger<RebuildPage> _logger;

    /// <summary>
    /// Defaults to starting fresh; HaveBackups is derived from this, so the change notification
    /// also refreshes anything bound to HaveBackups.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HaveBackups))] private bool _startFresh = true;
    [ObservableProperty] private string _folder = string.Empty;
    [ObservableProperty] private string? _problem;
    [ObservableProperty] private string? _result;
    [ObservableProperty] private bool _isWorking;

    private string _passphrase = string.Empty;

    public RebuildPage(IRebuildService rebuild, IDialogService dialogs, ILogger<RebuildPage> logger)
    {
        _rebuild = rebuild;
        _dialogs = dialogs;
        _logger = logger;
    }

    public override string Key => "rebuild";
    public override string Title => "A fresh start, or backups you already have";
    public override string RailTitle => "Your backups";
    public override string Lead =>
        "Most people start fresh. If BugOut Backup already made backups for you on another PC, " +
        "the app can rebuild everything from them: your accounts, your websites and your " +
        "settings. Point it at the backup folder, or at the second copy in your cloud folder, " +
        "and type the key from your recovery sheet. Only the account passwords are typed again.";

    /// <summary>Whether the page is asking for a key and a folder.</summary>
    public bool HaveBackups => !StartFresh;

    /// <summary>
    /// A plain property rather than an observable one, because the view pushes the password in from
    /// code-behind; the setter calls Update so Next follows each keystroke.
    /// </summary>
    public string Passphrase
    {
        get => _passphrase;
        set
        {
            _passphrase = value;
            Update();
        }
    }

    /// <summary>
    /// The page counts as done whenever the setup state is not blank, whichever choice was made.
    /// </summary>
    public override bool IsComplete(SetupState state) => !state.IsBlank;

    public override void OnEnter(SetupState state)
    {
        // Clears the message from an earlier failed attempt before the page is shown again.
        Problem = null;
        Update();
    }

    [RelayCommand]
    private void Browse()
    {
        var folder = _dialogs.BrowseForFolder(
            "Choose the folder with your BugOut Backup backups (the backup folder, or the second copy in your cloud folder)");
        // A null result means the dialog was cancelled, so the previously chosen folder is kept.
        if (folder is not null)
        {
            Folder = folder;
        }
    }

    public override async Task<bool> ApplyAsync(Action<string> report, CancellationToken cancellationToken)
    {
        if (StartFresh)
        {
            // Starting fresh has nothing to apply, so the wizard simply moves on.
            return true;
        }

        Problem = null;
        // Setting IsWorking before Update locks Next while the rebuild runs.
        IsWorking = true;
        Update();
        try
        {
            // The folder is checked for a repository before the passphrase is used at all.
            var source = _rebuild.Inspect(Folder);
            if (source.Kind == RebuildSourceKind.NotARepository)
            {
                Problem =
                    "No backups made by BugOut Backup were found in that folder. The right folder " +
                    "holds a file named config and folders named data, keys and snapshots; it is " +
                    "the backup folder's repo folder, or the CalvaNix-offsite folder in your " +
                    "cloud folder.";
                return false;
            }

            report("Opening the backups…");
            var bundle = await _rebuild.ReadAsync(source, Passphrase, cancellationToken);
            // Null means the repository opened with the key but held no app settings.
            if (bundle is null)
            {
                Problem =
                    "These backups open with that key, but they were not made by BugOut Backup: " +
                    "there are no app settings inside them. Choose the folder BugOut Backup " +
                    "wrote, or start fresh and add your accounts by hand.";
                return false;
            }

            // The same source and passphrase are passed again, so the apply step opens the
            // repository itself.
            var done = await _rebuild.ApplyAsync(source, Passphrase, bundle, report, cancellationToken);
            Result = Describe(done, source);
            _logger.LogInformation("Wizard: rebuilt from {Folder}", source.Folder);
            return true;
        }
        catch (ResticPasswordException)
        {
            // A wrong key gets its own message instead of the generic error text.
            Problem =
                "That key does not open these backups. Type it exactly as written on your " +
                "recovery sheet; capital letters and spaces count.";
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation is split into a readable line for the page and
            // technical text for the log. Cancellation propagates to the caller.
            var plain = PlainError.From(ex);
            Problem = plain.Line;
            _logger.LogError("Wizard: the rebuild failed: {Technical}", plain.Technical);
            return false;
        }
        finally
        {
            // Runs on every outcome, including cancellation, so Next is re-evaluated once the work
            // stops.
            IsWorking = false;
            Update();
        }
    }

    public static string Describe(RebuildReport done, RebuildSource source)
    {
        // Accounts and websites are always listed, even at zero; servers only when there is at
        // least one, so the list has two or three entries, which is all the sentence below handles.
        var made = new List<string> { $"{done.Accounts} account" + (done.Accounts == 1 ? string.Empty : "s") };
        made.Add($"{done.Sites} website" + (done.Sites == 1 ? string.Empty : "s"));
        if (done.Servers > 0)
        {
            made.Add($"{done.Servers} server" + (done.Servers == 1 ? string.Empty : "s"));
        }

        // For example, 1 account, 0 sites and 2 servers gives "1 account, 0 websites and 2
        // servers".
        var what = made.Count == 2 ? $"{made[0]} and {made[1]}" : $"{made[0]}, {made[1]} and {made[2]}";
        // A null SyncClient falls back to the words "its cloud folder".
        var where = done.Copied
            ? $"The backups were copied into {done.BackupRoot}; the second copy stays in " +
              $"{source.SyncClient ?? "its cloud folder"}."
            : $"The backup folder is {done.BackupRoot}.";

        return
            $"Rebuilt from the backups of {done.SavedAt.LocalDateTime.ToString("d MMM yyyy", CultureInfo.CurrentCulture)}: " +
            $"{what}. {where} Next: the account passwords.";
    }

    /// <summary>
    /// Enabled only when not working and either starting fresh, or with a non-blank folder and a
    /// non-empty passphrase. The passphrase is not trimmed, so spaces count.
    /// </summary>
    private void Update() => CanNext = !IsWorking && (StartFresh ||
        (Folder.Trim().Length > 0 && Passphrase.Length > 0));

    /// <summary>
    /// The generated property hooks keep Next in step with the toggle and the folder text.
    /// </summary>
    partial void OnStartFreshChanged(bool value) => Update();

    partial void OnFolderChanged(string value) => Update();
}

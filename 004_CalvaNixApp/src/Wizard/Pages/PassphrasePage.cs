using CalvaNix.App.Infrastructure;
using CalvaNix.App.Services;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Wizard.Pages;

/// <summary>
/// The key that locks every backup (ADR-0024). There is no reset and no way round it, so this page
/// cannot be skipped: without the key stored on this PC the nightly run cannot open the repository.
/// </summary>
/// <remarks>
/// Two cases. Backups already in the backup folder (a second PC, or a rebuild) need their existing
/// key, which the repository itself checks. Otherwise a new key is chosen and typed twice. The key
/// stays visible on the page, because it is written by hand on the recovery sheet next.
/// </remarks>
public sealed partial class PassphrasePage : WizardPage
{
    private readonly IRepositoryBuilder _repository;
    private readonly SettingsStore _settings;
    private readonly ILogger<PassphrasePage> _logger;

    /// <summary>Kept across Back and the rail, so the key can still be read off the page for the sheet.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PassphraseError))]
    private string _passphrase = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PassphraseError))]
    private string _confirmation = string.Empty;

    /// <summary>A repository is in the backup folder but its key is not on this PC.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNew), nameof(PassphraseError))]
    private bool _existing;

    /// <summary>The repository exists and its key is stored: nothing left to type.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNew), nameof(NeedsKey))]
    private bool _stored;

    [ObservableProperty] private string? _problem;
    [ObservableProperty] private bool _isWorking;

    public PassphrasePage(IRepositoryBuilder repository, SettingsStore settings, ILogger<PassphrasePage> logger)
    {
        _repository = repository;
        _settings = settings;
        _logger = logger;
        CanNext = false;
    }

    public override string Key => "passphrase";
    public override string Title => "The key to your backups";
    public override string RailTitle => "Key";

    public override string Lead =>
        "Every backup is locked with a key only you know, so the second copy is safe in the cloud. " +
        "Nobody can open a backup without it, the maker of this app included, and there is no reset. " +
        "The app keeps it on this PC for the nightly backup; you write it on your recovery sheet by hand.";

    /// <summary>A new key is chosen here: there are no backups yet to open.</summary>
    public bool IsNew => !Stored && !Existing;

    /// <summary>The page asks for a key at all.</summary>
    public bool NeedsKey => !Stored;

    /// <summary>
    /// Silent on an untouched form; an existing key is checked by the repository, not by length.
    /// </summary>
    public string? PassphraseError =>
        !IsNew || (Passphrase.Length == 0 && Confirmation.Length == 0)
            ? null
            : PassphraseStore.Validate(Passphrase, Confirmation);

    public override bool IsComplete(SetupState state) => state.HasRepository && state.PassphraseStored;

    public override void OnEnter(SetupState state)
    {
        Stored = state.HasRepository && state.PassphraseStored;
        Existing = state.HasRepository && !state.PassphraseStored;
        Problem = null;
        Update();
    }

    public override async Task<bool> ApplyAsync(Action<string> report, CancellationToken cancellationToken)
    {
        Problem = null;
        IsWorking = true;
        Update();
        try
        {
            // Once stored, the key is not asked for again; Back and Next only make the second copy
            // that may have been chosen since.
            if (!Stored)
            {
                report(Existing ? "Checking the key…" : "Creating the backups in the backup folder…");
                await _repository.CreateLocalAsync(Passphrase, cancellationToken);
                Stored = true;
                _logger.LogInformation("Wizard: the repository key is stored");
            }

            if (_settings.Current.OffsiteFolder is { } offsite)
            {
                report("Creating the second copy…");
                await _repository.CreateOffsiteAsync(offsite, cancellationToken);
                _logger.LogInformation("Wizard: second copy created in {Folder}", offsite);
            }

            return true;
        }
        catch (ResticPasswordException)
        {
            Problem =
                "That key does not open the backups in this backup folder. Type it exactly as written " +
                "on your recovery sheet; capital letters and spaces count.";
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var plain = PlainError.From(ex);
            Problem = plain.Line;
            _logger.LogError("Wizard: the repository could not be set up: {Technical}", plain.Technical);
            return false;
        }
        finally
        {
            IsWorking = false;
            Update();
        }
    }

    /// <summary>
    /// An existing key only needs to be typed; a new one must pass the length rule and match its
    /// confirmation. The key is not trimmed, because spaces count in it.
    /// </summary>
    private void Update() => CanNext = !IsWorking && (Stored ||
        (Existing ? Passphrase.Length > 0 : PassphraseStore.Validate(Passphrase, Confirmation) is null));

    partial void OnPassphraseChanged(string value) => Update();

    partial void OnConfirmationChanged(string value) => Update();
}

using CalvaNix.Core.Settings;
using CalvaNix.Storage.Repo;

namespace CalvaNix.App.Wizard;

/// <summary>
/// Everything the wizard and the window's band need to know about where this
/// PC stands, gathered once.
/// </summary>
/// <remarks>
/// A value, not a service: the pages read it, the first-run check and the
/// window's band read it, and the wizard makes a changed copy of the handful of
/// fields it changed. Nothing here caches; a field can change under whoever
/// reads it (the scheduler turns itself off, a key file is deleted behind the
/// engine's back), so every read path asks again rather than trusting a copy.
/// </remarks>
/// <param name="Accounts">Hosting accounts on file. 0 on a blank PC.</param>
/// <param name="Sites">HTTP targets on file.</param>
/// <param name="Servers">SSH targets on file.</param>
/// <param name="BackupFolder">Null until a folder is set.</param>
/// <param name="HasRepository">A repository exists in the folder.</param>
/// <param name="PassphraseStored">The key is on this PC (SPEC §8.3).</param>
/// <param name="SecondCopyFolder">Null unless one is set (SPEC §9.3a, optional since 0.8).</param>
/// <param name="KitAcknowledged">The recovery kit was made and accepted, at the latest change of key.</param>
/// <param name="NightlyOn">The scheduler says the service is installed and enabled.</param>
/// <param name="NightlyAt">Local time of day; meaningful to show only when NightlyOn.</param>
/// <param name="Completed">The wizard was finished on this PC before.</param>
/// <param name="SetupVersion">The wizard version it was finished under; 0 until then.</param>
public sealed record SetupState(
    int Accounts,
    int Sites,
    int Servers,
    string? BackupFolder,
    bool HasRepository,
    bool PassphraseStored,
    string? SecondCopyFolder,
    bool KitAcknowledged,
    bool NightlyOn,
    TimeOnly NightlyAt,
    bool Completed,
    int SetupVersion = 0)
{
    /// <summary>
    /// Only null counts as unset; an empty string would still count as a folder.
    /// </summary>
    public bool HasBackupFolder => BackupFolder is not null;
    public bool HasSecondCopy => SecondCopyFolder is not null;
    /// <summary>
    /// Accounts are not counted here; only sites and servers are things to back up.
    /// </summary>
    public bool HasAnythingToBackUp => Sites + Servers > 0;

    /// <summary>True only on a PC that has never been through setup and has nothing on file.</summary>
    public bool IsBlank => Accounts == 0 && BackupFolder is null && !HasRepository;

    /// <summary>
    /// The wizard has pages this PC never saw, and the wizard was finished
    /// before. This is the one state that is not a per-PC fact: it is about the
    /// program, and it is what makes the window offer a look at the new page.
    /// </summary>
    public bool HasNewPages => Completed && SetupVersion < SetupWizardViewModel.Version;

    /// <summary>
    /// The things that stop a nightly backup from being set up, plainly, in order.
    /// Each names what to do (SPEC §16.C). <see cref="HasRepository"/> alone is
    /// not enough: the recovery sheet must also have been accepted.
    /// </summary>
    public IReadOnlyList<string> Missing
    {
        get
        {
            // An itemised list, read top-down: the banner joins these with commas.
            var m = new List<string>();
            // The order fixes the order of items in the banner text, following the order of setup.
            if (Accounts == 0) m.Add("a hosting account");
            if (BackupFolder is null) m.Add("the backup folder");
            // A repository whose recovery sheet was never accepted still counts as missing its key
            // step.
            if (!HasRepository || !KitAcknowledged) m.Add("the key and the recovery sheet");
            // NightlyAt plays no part; only whether the service is on counts.
            if (!NightlyOn) m.Add("the nightly backup");
            return m;
        }
    }
}

/// <summary>Reads the stores into a <see cref="SetupState"/> on request.</summary>
public sealed class SetupStateReader
{
    /// <summary>
    /// The stores are held so every read asks them again rather than keeping a copy of the state.
    /// </summary>
    private readonly SettingsStore _settings;
    private readonly ProfileStore _profiles;
    private readonly BackupCatalogStore _catalog;
    private readonly RepositorySetup _repository;

    public SetupStateReader(
        SettingsStore settings, ProfileStore profiles,
        BackupCatalogStore catalog, RepositorySetup repository)
    {
        _settings = settings;
        _profiles = profiles;
        _catalog = catalog;
        _repository = repository;
    }

    /// <summary>Where this PC stands as of now, asked of every store afresh.</summary>
    public SetupState Read()
    {
        var settings = _settings.Current;
        return new SetupState(
            Accounts: _profiles.All.Count,
            Sites: _catalog.Sites.Count,
            Servers: _catalog.Servers.Count,
            BackupFolder: settings.BackupRoot,
            HasRepository: _repository.Layout?.LocalRepoExists == true,
            // The repository setup says Ready only with the repository there and its key stored.
            PassphraseStored: _repository.State == RepositoryState.Ready,
            SecondCopyFolder: settings.OffsiteFolder,
            KitAcknowledged: settings.RecoveryKitAcknowledgedAt is not null,
            NightlyOn: settings.Schedule.Enabled,
            NightlyAt: settings.Schedule.At,
            Completed: settings.SetupCompletedAt is not null,
            SetupVersion: settings.SetupVersion);
    }
}

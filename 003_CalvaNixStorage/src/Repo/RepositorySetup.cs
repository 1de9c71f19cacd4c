using CalvaNix.Core.Settings;
using CalvaNix.Storage.Offsite;
using CalvaNix.Storage.Restic;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Storage.Repo;

/// <summary>
/// Owns the local repository, its passphrase, and the offsite copy made beside it.
///
/// 1. The offsite copy is initialised with the local repository's chunker parameters, so
///    <c>restic copy</c> can reuse every chunk already there. Whether both still agree is
///    checked by <see cref="ChunkerParametersMatchAsync"/>.
///
/// 2. The offsite copy's pack size is taken from the settings when it is created.
///
/// 3. The lock check looks at the files and never writes a lock; <c>restic unlock</c> only
///    runs on a repository whose <c>locks/</c> folder holds files.
/// </summary>
public sealed class RepositorySetup
{
    private readonly Func<ResticLocator> _locator;
    private readonly SettingsStore _settings;
    private readonly PassphraseStore _passphrase;
    private readonly ILoggerFactory _loggers;

    public RepositorySetup(Func<ResticLocator> locator, SettingsStore settings, PassphraseStore passphrase,
        ILoggerFactory loggers)
    {
        _locator = locator;
        _settings = settings;
        _passphrase = passphrase;
        _loggers = loggers;
    }

    public RepositoryLayout? Layout
    {
        get
        {
            var root = _settings.Current.BackupRoot;
            // A layout exists only once a backup root is set; the offsite folder may still be
            // null.
            return root is null ? null : new RepositoryLayout(root, _settings.Current.OffsiteFolder);
        }
    }

    public RepositoryState State
    {
        get
        {
            var layout = Layout;
            // The checks run in order, so each state implies the ones before it passed.
            if (layout is null)
            {
                return RepositoryState.NoBackupRoot;
            }
            if (!layout.LocalRepoExists)
            {
                return RepositoryState.NotCreated;
            }
            if (!_passphrase.IsSet)
            {
                return RepositoryState.PassphraseMissing;
            }
            return RepositoryState.Ready;
        }
    }

    public ResticRunner Runner(RepositoryLayout layout)
        => new(_locator(), _loggers.CreateLogger<ResticRunner>(), layout.Cache);

    public ResticRepository OpenLocal()
    {
        var layout = Layout ?? throw new InvalidOperationException("No backup root is set.");
        // The passphrase is fetched through Require each time restic runs, not captured when the
        // repository is opened.
        return new ResticRepository(Runner(layout), layout.LocalRepo, _passphrase.Require);
    }

    public ResticRepository? OpenOffsite()
    {
        var layout = Layout;
        return layout?.OffsiteRepo is null ? null : new ResticRepository(Runner(layout), layout.OffsiteRepo, _passphrase.Require);
    }

    /// <summary>The local repository, or the offsite one when the user chose that copy.</summary>
    public ResticRepository Open(bool secondCopy)
        => secondCopy
            ? OpenOffsite() ?? throw new InvalidOperationException("No second copy is set up.")
            : OpenLocal();

    public string RequirePassphrase() => _passphrase.Require();

    /// <summary>
    /// An ordinal comparison, so case and culture never make two different passphrases match.
    /// </summary>
    public bool PassphraseMatches(string? typed)
        => typed is not null && string.Equals(_passphrase.Get(), typed, StringComparison.Ordinal);

    /// <summary>
    /// Makes the backup folder the one the app writes to, initialises the repository if it
    /// is not there, and records the passphrase and the repository id.
    /// </summary>
    public async Task CreateLocalAsync(string passphrase, CancellationToken cancellationToken)
    {
        var layout = Layout ?? throw new InvalidOperationException("No backup root is set.");

        Directory.CreateDirectory(layout.BackupRoot);
        Directory.CreateDirectory(layout.Cache);

        if (!layout.LocalRepoExists)
        {
            await ResticRepository.InitAsync(Runner(layout), layout.LocalRepo, passphrase, null, null, null, cancellationToken).ConfigureAwait(false);
            _loggers.CreateLogger<RepositorySetup>().LogInformation("Created the local repository at {Path}", layout.LocalRepo);
        }
        else
        {
            // Prove the passphrase actually unlocks what is there.
            await new ResticRepository(Runner(layout), layout.LocalRepo, () => passphrase).CatConfigAsync(cancellationToken).ConfigureAwait(false);
        }

        // The passphrase is stored only after init or the config read succeeded with it.
        _passphrase.Set(passphrase);

        // Failing to read the id does not undo the creation; only a warning is logged.
        try
        {
            var config = await new ResticRepository(Runner(layout), layout.LocalRepo, () => passphrase).CatConfigAsync(cancellationToken).ConfigureAwait(false);
            _settings.Update(s => s with { RepositoryId = config.Id });
        }
        catch (ResticException ex)
        {
            _loggers.CreateLogger<RepositorySetup>().LogWarning(ex, "The repository id could not be read");
        }
    }

    /// <summary>
    /// Creates the offsite repository, if it is not there yet, with the local repository's
    /// chunker parameters and the pack size from the settings, then pins the folder and
    /// records it in the settings. The local repository must exist first.
    /// </summary>
    public async Task CreateOffsiteAsync(string offsiteFolder, CancellationToken cancellationToken)
    {
        var layout = new RepositoryLayout((Layout ?? throw new InvalidOperationException("No backup root is set.")).BackupRoot, offsiteFolder);
        // An offsite copy inside the backup root, or containing it, would sit on the same disk as
        // the local repository.
        if (layout.OffsiteOverlapsLocal)
        {
            throw new InvalidOperationException("The offsite folder must not be inside the backup root (or contain it): the offsite copy has to live on a different disk or in the sync folder.");
        }
        if (!layout.LocalRepoExists)
        {
            throw new InvalidOperationException("Create the local repository first.");
        }
        // Require is called before anything is created, so a missing passphrase stops here.
        var passphrase = _passphrase.Require();

        if (!layout.OffsiteRepoExists)
        {
            Directory.CreateDirectory(offsiteFolder);

            // Chunker parameters must be identical or `restic copy` refuses to run, so the
            // offsite repository takes them from the local one at init.

            await ResticRepository.InitAsync(Runner(layout), offsiteFolder, passphrase,
                layout.LocalRepo, passphrase,
                _settings.Current.OffsitePackSizeMiB, cancellationToken).ConfigureAwait(false);
            _loggers.CreateLogger<RepositorySetup>().LogInformation("Created the offsite repository at {Path} with matching chunker parameters", offsiteFolder);
        }

        // The folder is pinned and recorded even when the offsite repository already existed.
        Pinning.Pin(offsiteFolder, true);

        _settings.Update(s => s with { OffsiteFolder = offsiteFolder });
    }

    /// <summary>
    /// Whether the local and the offsite repos agree on the chunker, which <c>restic copy</c>
    /// requires.
    /// </summary>
    public async Task<bool> ChunkerParametersMatchAsync(CancellationToken cancellationToken)
    {
        var offsite = OpenOffsite();
        if (offsite is null)
        {
            // With no offsite copy configured there is nothing to match, so false is returned.
            return false;
        }
        var local = await OpenLocal().CatConfigAsync(cancellationToken).ConfigureAwait(false);
        var remote = await offsite.CatConfigAsync(cancellationToken).ConfigureAwait(false);
        return local.ChunkerPolynomial == remote.ChunkerPolynomial;
    }

    /// <summary>
    /// Clears stale lock files so a fresh lock can be written rather than queued behind a
    /// dead one. Only checks existing locks — never acquires one — so a repository with
    /// nothing to clear has its state left exactly as found (see the note on
    /// <see cref="RepositorySetup"/>).
    /// </summary>
    public async Task UnlockAllAsync(CancellationToken cancellationToken)
    {
        // Repositories are unlocked only when the local one exists and the passphrase is set.
        if (State != RepositoryState.Ready)
        {
            return;
        }
        var local = OpenLocal();
        if (HasLockFiles(local.Path))
        {
            await local.UnlockAsync(cancellationToken).ConfigureAwait(false);
        }

        var offsite = OpenOffsite();
        // The offsite folder may be set while no repository exists there yet, so its existence is
        // checked before looking for locks.
        if (offsite is not null && Layout!.OffsiteRepoExists && HasLockFiles(offsite.Path))
        {
            await offsite.UnlockAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Whether the repository's <c>locks/</c> folder holds any files. Answering "Does
    /// anything look wrong?" must not write to the repository to find out.
    /// </summary>
    public static bool HasLockFiles(string repositoryPath)
    {
        var locks = Path.Combine(repositoryPath, "locks");
        try
        {
            // A missing "locks" folder counts as no locks.
            return Directory.Exists(locks) && Directory.EnumerateFiles(locks).Any();
        }
        catch (IOException)
        {
            // When the folder cannot be read, a lock is assumed, so unlock still runs.
            return true; // cannot tell — assume a lock is present
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Last is 0, so only the daily, weekly, monthly and yearly counts from the settings keep
    /// snapshots.
    /// </summary>
    public static RetentionPolicy ToPolicy(RetentionSettings settings)
        => new(KeepLast: 0,
            KeepDaily: settings.KeepDaily,
            KeepWeekly: settings.KeepWeekly,
            KeepMonthly: settings.KeepMonthly,
            KeepYearly: settings.KeepYearly);
}

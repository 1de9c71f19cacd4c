using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.Offsite;
using CalvaNix.Storage.Restic;
using CalvaNix.Transport.HostKeys;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Storage.Repo;

/// <summary>
/// Puts a computer back to normal from a repository that was found there: an existing
/// backup folder, a second copy on a removable disk or the sync folder. Everything
/// — the accounts, the websites, the servers, the sync profiles, the host keys, the
/// settings — comes out of the configuration the backup stored in the repository. The
/// passphrase is the single secret the user has to supply.
/// </summary>
public sealed class RepositoryRebuild
{
    private readonly SettingsStore _settings;
    private readonly ProfileStore _profiles;
    private readonly BackupCatalogStore _catalog;
    private readonly SyncProfileStore _syncProfiles;
    private readonly HostKeyStore _hostKeys;
    private readonly PassphraseStore _passphrase;
    private readonly Func<ResticLocator> _locator;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger<RepositoryRebuild> _logger;

    public RepositoryRebuild(SettingsStore settings, ProfileStore profiles, BackupCatalogStore catalog,
        SyncProfileStore syncProfiles, HostKeyStore hostKeys, PassphraseStore passphrase,
        Func<ResticLocator> locator, ILoggerFactory loggers)
    {
        _settings = settings;
        _profiles = profiles;
        _catalog = catalog;
        _syncProfiles = syncProfiles;
        _hostKeys = hostKeys;
        _passphrase = passphrase;
        _locator = locator;
        _loggers = loggers;
        _logger = loggers.CreateLogger<RepositoryRebuild>();
    }

    /// <summary>Looks at what the user chose: a repository, a backup folder, or nothing BugOut Backup's.</summary>
    public static RebuildSource Inspect(string folder, IReadOnlyList<SyncRoot> syncRoots)
    {
        // Trailing separators are trimmed so Path.GetFileName below gives the last folder name
        // rather than an empty string.
        folder = Path.GetFullPath(folder.Trim()).TrimEnd('\\', '/');

        string repository;
        // A folder holding a "config" file is taken as the repository itself; otherwise a "repo"
        // subfolder with one is tried, which is how a backup folder lays it out.
        if (File.Exists(Path.Combine(folder, "config")))
        {
            repository = folder;
        }
        else if (File.Exists(Path.Combine(folder, "repo", "config")))
        {
            repository = Path.Combine(folder, "repo");
        }
        else
        {
            return new RebuildSource(folder, RebuildSourceKind.NotARepository, null, null);
        }

        // Only a "repo" folder outside every sync root counts as a backup folder used in place;
        // anything else, including a repository inside a sync folder, is treated as a second copy.
        var client = SyncRoots.Owning(repository, syncRoots)?.Client;
        if (client is null && string.Equals(Path.GetFileName(repository), "repo", StringComparison.OrdinalIgnoreCase))
        {
            return new RebuildSource(repository, RebuildSourceKind.LocalRepository, Path.GetDirectoryName(repository), null);
        }

        return new RebuildSource(repository, RebuildSourceKind.SecondCopy, null, client);
    }

    public async Task<ConfigBundle.Bundle> ReadAsync(RebuildSource source, string passphrase,
        CancellationToken cancellationToken)
    {
        var repository = Open(source.Folder, passphrase);
        // Reading the config first makes a wrong passphrase fail here, before the stored
        // configuration is looked for.
        await repository.CatConfigAsync(cancellationToken).ConfigureAwait(false);
        return await ConfigBundle.LoadLatestAsync(repository, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Makes the backup folder the one BugOut Backup writes to, takes the configuration
    /// out, and — for a second copy, when the backup folder holds no repository yet —
    /// copies the repository itself into the backup folder first.
    /// </summary>
    public async Task<RebuildReport> ApplyAsync(RebuildSource source, string passphrase, ConfigBundle.Bundle bundle,
        string backupRoot, Action<string> report, CancellationToken cancellationToken)
    {
        var layout = new RepositoryLayout(backupRoot, null);
        var copied = false;

        // A second copy is copied in only when the backup folder has no repository yet; an
        // existing one is never overwritten.
        if (source.Kind == RebuildSourceKind.SecondCopy && !layout.LocalRepoExists)
        {
            report($"Copying the backups into {backupRoot}…");
            await Task.Run(() => CopyRepository(source.Folder, layout.LocalRepo, report, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
            copied = true;
        }
        // The cache folder has to exist before the local repository is opened below.
        Directory.CreateDirectory(layout.Cache);

        report("Checking the key on this PC's copy…");
        // This opens the copy in the backup folder, not the source, so the passphrase is proved
        // against the repository the app will actually write to, and its id is the one recorded.
        var config = await Open(layout.LocalRepo, passphrase).CatConfigAsync(cancellationToken).ConfigureAwait(false);

        report("Restoring your accounts and websites…");

        // A second copy stays in use as the offsite folder; otherwise the saved offsite folder is
        // kept only if a repository is still there.
        var offsiteFolder = source.Kind == RebuildSourceKind.SecondCopy
            ? source.Folder
            : OffsiteStillHere(bundle.Settings?.OffsiteFolder);

        var saved = bundle.Settings ?? _settings.Current;
        // Window placement, setup completion and the recovery kit acknowledgement are cleared so
        // this computer goes through them afresh; the settings stored in the backup win over the
        // current ones when present.
        _settings.Update(_ => saved with
        {
            BackupRoot = backupRoot,
            OffsiteFolder = offsiteFolder,
            RepositoryId = config.Id,
            MainWindow = null,
            SetupCompletedAt = null,
            RecoveryKitAcknowledgedAt = null,
            Tray = saved.Tray with { CloseNoteShown = false },
        });

        foreach (var profile in bundle.Profiles)
        {
            // A recorded sign-in refusal belongs to the credentials it was made with; the
            // profile just came back from the backup, so start from a clean slate.
            _profiles.Upsert(profile with { LoginRefusedAt = null });
        }
        // UpsertSites takes the whole list at once, so it is skipped when the backup holds no
        // sites.
        if (bundle.Sites.Count > 0)
        {
            _catalog.UpsertSites(bundle.Sites);
        }
        foreach (var server in bundle.Servers)
        {
            _catalog.UpsertServer(server);
        }
        foreach (var sync in bundle.SyncProfiles)
        {
            _syncProfiles.Upsert(sync);
        }
        foreach (var host in bundle.KnownHosts)
        {
            _hostKeys.Pin(host);
        }

        // The passphrase is stored last, after every restore step above has succeeded.
        _passphrase.Set(passphrase);

        _logger.LogInformation("Rebuilt from {Source}: {Accounts} account(s), {Sites} site(s), {Servers} server(s), backup folder {Root}{Copied}",
            source.Folder, bundle.Profiles.Count, bundle.Sites.Count, bundle.Servers.Count, backupRoot, copied ? ", repository copied in" : string.Empty);

        return new RebuildReport(bundle.Profiles.Count, bundle.Sites.Count, bundle.Servers.Count,
            backupRoot, copied, bundle.SavedAt);
    }

    /// <summary>
    /// The offsite folder from the saved settings, as long as a repository is still there.
    /// </summary>
    private static string? OffsiteStillHere(string? folder)
        => folder is { Length: > 0 } && File.Exists(Path.Combine(folder, "config")) ? folder : null;

    private ResticRepository Open(string repo, string passphrase)
        => new(new ResticRunner(_locator(), _loggers.CreateLogger<ResticRunner>()), repo, () => passphrase);

    /// <summary>
    /// Copies every file of the repository except its lock files.
    /// </summary>
    internal static void CopyRepository(string from, string to, Action<string> report,
        CancellationToken cancellationToken)
    {
        // The trailing separator keeps a sibling such as "locksmith" from being skipped by the
        // prefix match.
        var locks = Path.Combine(from, "locks") + Path.DirectorySeparatorChar;
        var config = Path.Combine(from, "config");
        var files = Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories)
            .Where(f => !f.StartsWith(locks, StringComparison.OrdinalIgnoreCase))
            // The top-level "config" file goes last, so a copy cut short does not look complete.
            .OrderBy(f => string.Equals(f, config, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var copied = 0;
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Overwriting lets a cancelled, half-finished copy be rerun.
            File.Copy(file, target, overwrite: true);

            copied++;
            // Progress is reported every 25 files and once at the end, e.g. 60 files gives reports
            // at 25, 50 and 60.
            if (copied % 25 == 0 || copied == files.Count)
            {
                report($"Copying the backups into {Path.GetDirectoryName(to)}… {copied:N0} of {files.Count:N0} files");
            }
        }

        // The "locks" folder is recreated empty because none of its files were copied.
        Directory.CreateDirectory(Path.Combine(to, "locks"));
    }
}

public sealed record RebuildSource(string Folder, RebuildSourceKind Kind, string? BackupRootInPlace, string? SyncClient);

public sealed record RebuildReport(int Accounts, int Sites, int Servers, string BackupRoot, bool Copied, DateTimeOffset SavedAt);

/*
 * Exercises RepositorySetup against a real restic. The tests cover creating the local and offsite
 * repositories, refusing a wrong passphrase, clearing a lock left by a killed backup, and the
 * passphrase rules. Each repository test first runs StorageRig.CreateAsync, which creates the
 * local repository with StorageRig.Key. Setup.OpenLocal and Layout are only used after that.
 */
using System.Diagnostics;
using CalvaNix.Core.Secrets;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvaNix.Tests.Storage;

public sealed class RepositorySetupTests
{
    [Fact]
    public async Task SetsUpLocalAndOffsiteRepositoriesWithOneChunker()
    {
        using var rig = await new StorageRig().CreateAsync(offsite: true);

        Assert.Equal(RepositoryState.Ready, rig.Setup.State);
        Assert.Equal(StorageRig.Key, rig.Passphrase.Get());
        // The settings must hold the very id restic reports in the local repository's config.
        Assert.Equal((await rig.Setup.OpenLocal().CatConfigAsync(default)).Id, rig.Settings.Current.RepositoryId);
        Assert.Equal(rig.OffsiteFolder, rig.Settings.Current.OffsiteFolder);
        Assert.True(rig.Layout.OffsiteRepoExists);
        // After the offsite repository is made, its chunker parameters must match the local one's.
        Assert.True(await rig.Setup.ChunkerParametersMatchAsync(default));
    }

    [Fact]
    public async Task AWrongPassphraseIsRefusedAndNotStored()
    {
        using var rig = await new StorageRig().CreateAsync();
        var passphrase = new PassphraseStore(new InMemorySecretStore());
        // A second setup over the same settings but an empty secret store, so nothing stored can
        // open the existing repository.
        var other = new RepositorySetup(() => new ResticLocator(), rig.Settings, passphrase, NullLoggerFactory.Instance);

        // The repository already exists under StorageRig.Key, so a different passphrase is
        // expected to fail with ResticPasswordException.
        await Assert.ThrowsAsync<ResticPasswordException>(() => other.CreateLocalAsync("not the key at all", default));
        Assert.Equal(RepositoryState.PassphraseMissing, other.State);
        // The failed passphrase was not kept, so listing snapshots fails with
        // PassphraseMissingException.
        await Assert.ThrowsAsync<PassphraseMissingException>(() => other.OpenLocal().SnapshotsAsync(null, [], default));
    }

    [Fact]
    public async Task AStaleLockIsCleared()
    {
        using var rig = await new StorageRig().CreateAsync(offsite: true);
        // Baseline: unlocking a fresh repository leaves no lock files.
        await rig.Setup.UnlockAllAsync(default);
        Assert.False(RepositorySetup.HasLockFiles(rig.Layout.LocalRepo));

        // A backup killed mid-run leaves its lock behind, as a crash or a power cut would.
        var start = new ProcessStartInfo(new ResticLocator().Path, ["--repo", rig.Layout.LocalRepo, "backup", "--stdin"])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            Environment = { ["RESTIC_PASSWORD"] = StorageRig.Key },
        };
        // Standard input is redirected and never written or closed, so "backup --stdin" keeps
        // running and holds its lock until killed.
        using (var restic = Process.Start(start)!)
        {
            while (!RepositorySetup.HasLockFiles(rig.Layout.LocalRepo)) await Task.Delay(50);
            // The lock file is written through a temporary name first: let it land whole.
            await Task.Delay(1000);
            // Killing the process gives restic no chance to remove its lock, which is the stale
            // state under test.
            restic.Kill();
            await restic.WaitForExitAsync();
        }

        // This unlock must remove the lock the killed backup left.
        await rig.Setup.UnlockAllAsync(default);
        Assert.False(RepositorySetup.HasLockFiles(rig.Layout.LocalRepo));
    }

    /// <summary>
    /// Validate returns null when the pair is acceptable. The pair is rejected when too short or
    /// when the confirmation differs by one character, and "long enough key" (15 characters) typed
    /// twice passes.
    /// </summary>
    [Theory]
    [InlineData("short", "short", false)]
    [InlineData("long enough key", "long enough kez", false)]
    [InlineData("long enough key", "long enough key", true)]
    public void APassphraseNeedsTwelveCharactersTypedTwice(string passphrase, string confirmation, bool ok)
        => Assert.Equal(ok, PassphraseStore.Validate(passphrase, confirmation) is null);
}

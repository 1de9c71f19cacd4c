/*
 * Checks the recovery sheet that RecoveryKitContent builds. Its text must carry the backup time,
 * version, both repository places, the repository id, the site names and the key. A restore
 * command printed on it must also work when typed in a shell against a real repository. The second
 * test backs up a site and then saves a settings bundle, so the newest snapshot is not the
 * website's. It then runs the sheet's restore line through bash.
 */
using CalvaNix.Core.Secrets;
using CalvaNix.Core.Settings;
using CalvaNix.Storage.RecoveryKit;
using CalvaNix.Storage.Repo;
using CalvaNix.Storage.Restic;
using CalvaNix.Tests.Hosts;

namespace CalvaNix.Tests.Storage;

public sealed class RecoveryKitTests
{
    [Fact]
    public void TheSheetSaysWhereTheBackupsAreAndHowToOpenThem()
    {
        var text = RecoveryKitContent.ToText(RecoveryKitContent.Build(@"D:\Backups\repo", @"C:\Users\me\Dropbox\CalvaNix-offsite",
            "1.2.3", new DateTimeOffset(2025, 3, 1, 9, 30, 0, TimeSpan.FromHours(1)), "a1b2c3", ["blog", "shop"], "KEY-123", null));

        Assert.StartsWith(RecoveryKitContent.Title, text);
        // The time keeps its own offset in the text, as "2025-03-01 09:30 +01:00", not converted
        // to another zone.
        foreach (var expected in new[] { "2025-03-01 09:30 +01:00", "1.2.3", @"On this PC: D:\Backups\repo",
                     @"Second copy: C:\Users\me\Dropbox\CalvaNix-offsite", "Repository id: a1b2c3", "blog", "shop", "KEY-123",
                     @"$ restic -r ""D:\Backups\repo"" snapshots" })
        {
            Assert.Contains(expected, text);
        }
        // An empty second-copy folder renders as "none set up". This shorter Build call leaves off
        // the id, site list, key and last argument.
        Assert.Contains("Second copy: none set up", RecoveryKitContent.ToText(RecoveryKitContent.Build("/b/repo", "", "1", DateTimeOffset.Now)));
    }

    [Fact]
    public async Task TheSheetsByHandRestoreBringsBackAWebsiteEvenThoughTheSettingsSnapshotIsNewer()
    {
        using var rig = await new StorageRig().CreateAsync();
        await rig.BackupAsync("blog", [], ("blog/files/index.php", "blog home"));
        await ConfigBundle.SaveAsync(rig.Setup.OpenLocal(), ConfigBundle.Build(new ProfileStore(rig.Paths.ProfilesFile, new InMemorySecretStore()),
            new BackupCatalogStore(rig.Paths.CatalogFile), rig.Settings, "1"), default);
        // Picks the single sheet line that is a shell command (starts with "$ ") and contains "
        // restore ".
        var line = RecoveryKitContent.Build(rig.Layout.LocalRepo, null, "1", DateTimeOffset.Now).SelectMany(s => s.Lines).Single(l => l.StartsWith("$ ") && l.Contains(" restore "));

        // Typed as the sheet says, in a new folder, with restic on the PATH and the key given.
        var folder = Directory.CreateDirectory(Path.Combine(rig.Root, "by-hand")).FullName;
        // line[2..] drops the "$ " prompt, and NAME is replaced with the site name. Bash receives
        // the folder, key and restic path as $0, $1 and $2. The restic shell function forwards
        // every argument, so the sheet's bare "restic" runs the located binary.
        await ServerProcess.RunAsync("bash", ["-c", "cd \"$0\" && export RESTIC_PASSWORD=\"$1\" RESTIC=\"$2\" && restic() { \"$RESTIC\" \"$@\"; } && "
            + line[2..].Replace("NAME", "blog"), folder, StorageRig.Key, new ResticLocator().Path]);
        // The restored file is searched for at any depth under "restored", so the test does not
        // depend on how deep the restore nests it.
        var restored = Assert.Single(Directory.GetFiles(Path.Combine(folder, "restored"), "index.php", SearchOption.AllDirectories));
        Assert.Equal("blog home", File.ReadAllText(restored));
    }
}

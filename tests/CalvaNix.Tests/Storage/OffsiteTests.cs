/*
 * Tests that conflict copies made by file-sync tools inside the second copy's folder are found,
 * moved to a quarantine folder, and no longer seen afterwards. A restic check afterwards still
 * passes, showing no real repository file was moved.
 */
using CalvaNix.Storage.Offsite;

namespace CalvaNix.Tests.Storage;

public sealed class OffsiteTests
{
    [Fact]
    public async Task SyncConflictCopiesAreMovedOutOfTheSecondCopyAndNothingOfResticsIs()
    {
        using var rig = await new StorageRig().CreateAsync(offsite: true);
        var offsite = rig.OffsiteFolder;
        var key = Directory.EnumerateFiles(Path.Combine(offsite, "keys")).First();
        // Three fakes: a "(1)" copy of config, a key file with a machine-name suffix, and a
        // "(conflicted copy)" data folder.
        File.Copy(Path.Combine(offsite, "config"), Path.Combine(offsite, "config (1)"));
        File.Copy(key, key + "-DESKTOP-PC");
        Directory.CreateDirectory(Path.Combine(offsite, "data", "ab (conflicted copy)"));

        var found = ConflictQuarantine.Scan(offsite, move: false);
        // With move false the scan only lists: 0 moved, 3 found.
        Assert.Equal((0, 3), (found.Moved, found.Files.Count));

        var moved = ConflictQuarantine.Scan(offsite, move: true);
        Assert.Equal(3, moved.Moved);
        Assert.True(File.Exists(Path.Combine(ConflictQuarantine.QuarantineFolderFor(offsite), "config (1)")));
        Assert.Empty(ConflictQuarantine.Scan(offsite, move: false).Files);
        // The check reports clean, so every genuine repository file stayed in place.
        Assert.True((await rig.Setup.OpenOffsite()!.CheckAsync(null, default)).IsClean);
    }
}

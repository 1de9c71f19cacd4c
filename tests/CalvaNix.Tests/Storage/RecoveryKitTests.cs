using CalvaNix.Storage.RecoveryKit;

namespace CalvaNix.Tests.Storage;

public sealed class RecoveryKitTests
{
    [Fact]
    public void TheSheetSaysWhereTheBackupsAreAndHowToOpenThem()
    {
        var text = RecoveryKitContent.ToText(RecoveryKitContent.Build(@"D:\Backups\repo", @"C:\Users\me\Dropbox\CalvaNix-offsite",
            "1.2.3", new DateTimeOffset(2025, 3, 1, 9, 30, 0, TimeSpan.FromHours(1)), "a1b2c3", ["blog", "shop"], "KEY-123", null));

        Assert.StartsWith(RecoveryKitContent.Title, text);
        foreach (var expected in new[] { "2025-03-01 09:30 +01:00", "1.2.3", @"On this PC: D:\Backups\repo",
                     @"Second copy: C:\Users\me\Dropbox\CalvaNix-offsite", "Repository id: a1b2c3", "blog", "shop", "KEY-123",
                     @"$ restic -r ""D:\Backups\repo"" snapshots" })
        {
            Assert.Contains(expected, text);
        }
        Assert.Contains("Second copy: none set up", RecoveryKitContent.ToText(RecoveryKitContent.Build("/b/repo", "", "1", DateTimeOffset.Now)));
    }
}

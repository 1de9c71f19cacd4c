/*
 * Builds the recovery sheet as an ordered list of headed sections and renders it as plain text.
 * Build always puts the sheet, location and key sections first and the two recovery sections last,
 * and adds the connections and licence sections between them only when their inputs are given.
 * ToText then turns any such list into a titled text with underlined headings.
 */
using System.Text;
using CalvaNix.Storage.Repo;

namespace CalvaNix.Storage.RecoveryKit;

/// <summary>
/// The words of the recovery sheet: where the backups are, what opens them, and how to get them
/// back with or without this program. Printed or saved as text, and read when this PC is gone.
/// </summary>
public static class RecoveryKitContent
{
    public const string Title = "BugOut Backup recovery sheet";

    /// <summary>
    /// An empty offsiteRepo counts as none, the same as null: the sheet says "none set up" and the
    /// restore command falls back to localRepo. The key line is a blank to fill in by hand, so no
    /// passphrase is written here.
    /// </summary>
    public static IReadOnlyList<KitSection> Build(string localRepo, string? offsiteRepo, string appVersion,
        DateTimeOffset madeAt, string? repositoryId = null, IReadOnlyList<string>? profileNames = null,
        string? keyText = null, string? betaLine = null)
    {
        var sections = new List<KitSection>
        {
            new("This sheet", [$"Made {madeAt:yyyy-MM-dd HH:mm zzz} by BugOut Backup {appVersion}.",
                "Keep it away from the computer: in a drawer, with your papers, not in the backup folder."]),
            new("Where your backups are",
            [
                $"On this PC: {localRepo}",
                offsiteRepo is { Length: > 0 } ? $"Second copy: {offsiteRepo}" : "Second copy: none set up",
                .. repositoryId is null ? Array.Empty<string>() : [$"Repository id: {repositoryId}"],
            ]),
            new("The key that opens them",
            [
                "The backups are encrypted. Without this key nobody can read them, including us.",
                "Key: ____________________________________________",
            ]),
        };

        // An empty list adds no section, so the sheet never shows a heading with nothing under it.
        if (profileNames is { Count: > 0 })
        {
            sections.Add(new("Your connections", profileNames));
        }

        // Either value alone is enough for a Licence section; with only betaLine given it holds
        // just that one line.
        if (keyText is not null || betaLine is not null)
        {
            sections.Add(new("Licence", [.. keyText is null ? Array.Empty<string>() : [$"Licence key: {keyText}"],
                .. betaLine is null ? Array.Empty<string>() : [betaLine]]));
        }

        sections.Add(new("On a new PC",
        [
            "Install BugOut Backup and choose \"Rebuild from a backup\" when it starts.",
            "Pick the backup folder, or the second copy, and type the key. Your connections, websites and settings come back from the backup.",
        ]));
        // The snapshots command always names the local repository, while the restore command names
        // the second copy whenever one is set.
        sections.Add(new("Without BugOut Backup",
        [
            "The backups are ordinary restic repositories (restic.net). With restic and the key:",
            $"$ restic -r \"{localRepo}\" snapshots",
            $"Each website's or server's backups carry its name as their host; host {ConfigBundle.Host} (tag {ConfigBundle.Tag}) holds only this program's settings. To restore the newest backup of one, with its name for NAME:",
            $"$ restic -r \"{(offsiteRepo is { Length: > 0 } ? offsiteRepo : localRepo)}\" restore latest --host \"NAME\" --target restored",
        ]));

        return sections;
    }

    /// <summary>The sheet as plain text, headings underlined.</summary>
    public static string ToText(IReadOnlyList<KitSection> sections)
    {
        // Each underline is as long as its heading: the 28-character title gets a line of 28 '='
        // signs.
        var text = new StringBuilder().AppendLine(Title).AppendLine(new string('=', Title.Length));
        foreach (var section in sections)
        {
            // A blank line before every heading keeps the sections apart, and '-' marks them as
            // lower than the '=' under the title.
            text.AppendLine().AppendLine(section.Heading).AppendLine(new string('-', section.Heading.Length));
            foreach (var line in section.Lines)
            {
                text.AppendLine(line);
            }
        }
        return text.ToString();
    }
}

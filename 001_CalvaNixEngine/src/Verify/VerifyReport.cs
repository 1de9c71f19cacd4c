/*
 * Render turns a BackupRunState into plain text: a header with the finish time, run id, connection
 * and date folder, then one line per item grouped into sections, then run-wide totals. Each item
 * line is built from Section, StatusWord and Detail, and the offsite line from OffsiteWord. Every
 * line ends with a bare '\n'.
 */
using System.Globalization;
using System.Text;
using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;

namespace CalvaNix.Engine.Verify;

// The end-of-run report: what the pull did, what the local checks found, and what offsite says —
// three different sentences, because an archive that is on disk and proven is not one that has
// reached the sync service.
public static class VerifyReport
{
    public static string Render(BackupRunState run, long totalBytes)
    {
        var report = new StringBuilder();
        // A run with no FinishedAt is stamped with the current local time, and the invariant
        // culture keeps the date format fixed.
        report.Append("Verification ")
            .Append((run.FinishedAt ?? DateTimeOffset.Now).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
            .Append('\n');
        report.Append("Run ").Append(run.RunId.ToString("N"))
            .Append(" for ").Append(run.ConnectionName)
            .Append(", ").Append(OutputLayout.DateFolderName(run.Date)).Append('\n');

        // GroupBy orders sections by where each section's first item appears in run.Items, not in
        // a fixed order. An empty Items list prints no sections.
        foreach (var group in run.Items.GroupBy(Section))
        {
            report.Append('\n').Append("== ").Append(group.Key).Append('\n');
            // The status is padded to 8 columns and the name to 28. Longer names are not cut, so
            // they push the detail to the right.
            foreach (var item in group)
                report.Append(StatusWord(item).PadRight(8)).Append(' ')
                    .Append(item.DisplayName.PadRight(28)).Append(' ')
                    .Append(Detail(item)).Append('\n');
        }

        // Bytes are divided by 2^30, so 1,610,612,736 bytes prints as "1.50 GB".
        report.Append('\n')
            .Append("Data moved: ").Append((totalBytes / 1_073_741_824d)
                .ToString("N2", CultureInfo.InvariantCulture)).Append(" GB").Append('\n');
        // An id of 8 or more characters is cut to its first 8. A shorter id prints whole, and null
        // prints "none".
        report.Append("Snapshot: ").Append(run.SnapshotId is { Length: >= 8 } id ? id[..8] : run.SnapshotId ?? "none").Append('\n');
        report.Append("Offsite: ").Append(OffsiteWord(run.Offsite)).Append('\n');
        report.Append("Reconnects: ").Append(run.Reconnects.ToString(CultureInfo.InvariantCulture)).Append('\n');
        report.Append("Result: ").Append(run.Summary()).Append($" ({run.Outcome()})").Append('\n');
        report.Append("VERIFY DONE").Append('\n');
        return report.ToString();
    }

    /// <summary>
    /// Any kind not listed here, including new enum values, falls into SYSTEM.
    /// </summary>
    internal static string Section(BackupItemState item) => item.Kind switch
    {
        BackupItemKind.DatabaseDump or BackupItemKind.MariaDbUsers or BackupItemKind.PostgresGlobals
            or BackupItemKind.SqliteBundle => "DATABASES",
        BackupItemKind.SiteArchive or BackupItemKind.SiteMirror or BackupItemKind.SiteTree
            or BackupItemKind.SiteFileCounts => "SITES",
        BackupItemKind.HomeMirror or BackupItemKind.HomeExtras => "HOME",
        BackupItemKind.RootFileSystem or BackupItemKind.ServerFileCount => "FILESYSTEM",
        BackupItemKind.Snapshot or BackupItemKind.Retention or BackupItemKind.OffsiteCopy
            or BackupItemKind.Maintenance => "REPOSITORY",
        _ => "SYSTEM",
    };

    // "OK" and "OK~" are different facts: the tilde marks a success that carries a warning.
    internal static string StatusWord(BackupItemState item) => item.Status switch
    {
        ItemStatus.Verified when item.Verification?.Status == VerificationStatus.Ok => "OK",
        ItemStatus.Verified => "OK",
        ItemStatus.Warning => "OK~",
        ItemStatus.Skipped => "SKIPPED",
        ItemStatus.Failed when item.Verification?.Status == VerificationStatus.Missing
            => "MISSING",
        _ => "PROBLEM",
    };

    internal static string OffsiteWord(OffsiteState state) => state switch
    {
        OffsiteState.NotConfigured => "not configured",
        OffsiteState.Pending => "pending",
        // Deliberately NOT "confirmed": the archive was accepted by the sync client, which is not
        // the same as end-to-end confirmation.
        OffsiteState.HandedToSync => "handed to the sync client",
        OffsiteState.Failed => "FAILED",
        OffsiteState.Skipped => "skipped",
        _ => state.ToString(),
    };

    /// <summary>
    /// The parts are joined with two spaces. An item with no verification, no bytes, no rung and no
    /// message gets an empty detail. The rung prints as its numeric enum value.
    /// </summary>
    private static string Detail(BackupItemState item)
    {
        var parts = new List<string>();
        if (item.Verification is { } result) parts.Add(result.Summary);
        if (item.Bytes > 0) parts.Add("size=" + item.Bytes.ToString("N0", CultureInfo.InvariantCulture));
        if (item.Rung != DumpRung.None) parts.Add("rung=" + (int)item.Rung);
        if (!string.IsNullOrEmpty(item.Message)) parts.Add(item.Message);
        return string.Join("  ", parts);
    }
}

/*
 * Wraps one recorded sync row and its site name for a table, with display strings formatted up
 * front. The constructor also works out Count, how many file events the row stands for, by reading
 * digest lines.
 */
using CalvaNix.App.Infrastructure;
using CalvaNix.Core.Model;

namespace CalvaNix.App.ViewModels;

/// <summary>One recorded pass per site, shaped for a table.</summary>
public sealed class SyncActivityViewModel
{
    public SyncActivityViewModel(SyncActivity activity, string siteName)
    {
        Activity = activity;
        SiteName = siteName;

        // A digest line already holds the whole batch. "and 4 more" on top makes five.
        int standsFor = 1;

        // A row counts as a digest only if it is Ignored, its detail starts with "and ", and the
        // second word parses as a whole number once commas are removed. For example, "and 1,204
        // more" yields 1204. Any other row stays at 1.
        if (
            activity.Action == SyncAction.Ignored
            && activity.Detail is { } text
            && text.StartsWith("and ", StringComparison.Ordinal)
            && int.TryParse(text.Split(' ')[1].Replace(",", ""), out int count)
        )
        {
            // Adds one for the row itself, so "and 4 more" gives 5.
            standsFor = count + 1;
        }

        Count = standsFor;
    }

    /// <summary>The row this view wraps.</summary>
    public SyncActivity Activity { get; }

    public string SiteName { get; }

    public int Count { get; }

    public DateTimeOffset At => Activity.At;

    public SyncAction Action => Activity.Action;

    // Display strings, pre-formatted.
    public string TimeText => Formatting.Clock(Activity.At);

    /// <summary>
    /// An empty relative path is shown as "(baseline)".
    /// </summary>
    public string Path => Activity.RelativePath.Length > 0 ? Activity.RelativePath : "(baseline)";

    public string ActionText =>
        Activity.Action switch
        {
            SyncAction.Pushed => "Pushed",
            SyncAction.Ignored => "Ignored",
            SyncAction.Conflict => "Conflict",
            SyncAction.Failed => "Failed",
            SyncAction.Deleted => "Deleted on server",
            SyncAction.Skipped => "Skipped",
            SyncAction.Baseline => "Compared",
            _ => Activity.Action.ToString(),
        };

    /// <summary>
    /// Zero or negative byte counts leave the cell blank instead of showing a size.
    /// </summary>
    public string BytesText => Activity.Bytes <= 0 ? string.Empty : Formatting.Bytes(Activity.Bytes);

    public string Detail => Activity.Detail ?? string.Empty;

    public string Name => $"{ActionText} {Path}";
}

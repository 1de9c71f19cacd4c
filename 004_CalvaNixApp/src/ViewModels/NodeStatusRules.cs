using CalvaNix.Core.Model;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// Folds real events — the newest outcome, error counts, warning counts — into a traffic light. No
/// hand-set "importance" field: the lamp is derived, and the sentence next to it says the same thing
/// for someone who cannot see colour.
/// </summary>
public static class NodeStatusRules
{
    /// <summary>An "ok" outcome older than this shows as a warning, and the detail line says how old it is.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(7);

    /// <summary>
    /// Maps the newest outcome to a lamp plus a sentence. A null outcome means no backup has run;
    /// any status other than Verified, Warning or Problem counts as an unfinished run and shows red.
    /// </summary>
    public static (NodeStatus Status, string Detail) For(BackupOutcome? outcome, DateTimeOffset now)
    {
        if (outcome is null)
            return (NodeStatus.Never, "Never backed up");

        // Shown in the user's local time zone, e.g. "2024-03-05 14:30", so the detail line matches
        // the clock on their machine.
        var when = outcome.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        // An empty summary adds nothing, so the sentence never ends in stray empty parentheses.
        var summary = string.IsNullOrEmpty(outcome.Summary) ? string.Empty : $" ({outcome.Summary})";
        return outcome.Status switch
        {
            OutcomeStatus.Verified when now - outcome.At > StaleAfter =>
                (NodeStatus.Warn, $"Last verified backup {when}, older than {StaleAfter.TotalDays:F0} days{summary}"),
            OutcomeStatus.Verified => (NodeStatus.Ok, "Verified " + when + summary),
            OutcomeStatus.Warning => (NodeStatus.Warn, "Backed up " + when + " with warnings" + summary),
            OutcomeStatus.Problem => (NodeStatus.Error, "Problems in the backup of " + when + summary),
            _ => (NodeStatus.Error, "Backup of " + when + " did not finish" + summary),
        };
    }

    /// <summary>
    /// Worst child wins (a station holding one sick set is not a healthy station). The summary badge
    /// counts the children by their own status, so "1 error, 2 warn, 5 ok" is the whole picture.
    /// </summary>
    public static (NodeStatus Status, string Badge) Aggregate(IReadOnlyList<(NodeStatus Status, string Detail)> children)
    {
        // No children rolls up to Never, the same as a node with no outcome, and MaxBy below is
        // never given an empty list.
        if (children.Count == 0)
            return (NodeStatus.Never, "Never backed up");

        // Rank, not enum order, decides "worst": Never outranks Ok, so one never-backed-up child
        // keeps the parent from showing green.
        var worst = children.MaxBy(c => Rank(c.Status))!.Status;
        var counts = children.GroupBy(c => c.Status).ToDictionary(g => g.Key, g => g.Count());
        var parts = new List<string>();
        // Fixed order puts the worst statuses first in the badge; statuses with no children are
        // left out, e.g. "1 error, 5 ok".
        foreach (var status in new[] { NodeStatus.Error, NodeStatus.Warn, NodeStatus.Ok, NodeStatus.Never })
            if (counts.TryGetValue(status, out var count))
                parts.Add($"{count} {status.ToString().ToLowerInvariant()}");
        return (worst, string.Join(", ", parts));
    }

    private static int Rank(NodeStatus status) => status switch
    {
        NodeStatus.Error => 3,
        NodeStatus.Warn => 2,
        NodeStatus.Never => 1,
        _ => 0,
    };
}

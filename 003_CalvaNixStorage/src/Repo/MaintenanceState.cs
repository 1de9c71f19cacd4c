using CalvaNix.Core.Settings;

namespace CalvaNix.Storage.Repo;

/// <summary>When each kind of upkeep last ran; null for never.</summary>
public sealed record MaintenanceRecord(
    DateTimeOffset? LastLocalCheckAt = null,
    DateTimeOffset? LastLocalDeepCheckAt = null,
    DateTimeOffset? LastLocalPruneAt = null,
    DateTimeOffset? LastOffsiteCheckAt = null,
    DateTimeOffset? LastOffsitePruneAt = null);

/// <summary>
/// Remembers, in <c>runs/maintenance.json</c>, when the repositories were last checked and pruned,
/// so the nightly run does each only as often as it is worth: checks are cheap, reading data and
/// pruning are not, and the second copy sits behind a sync client that uploads all it rewrites.
/// </summary>
public sealed class MaintenanceState
{
    public const string FileName = "maintenance.json";

    public static readonly TimeSpan LocalCheckInterval = TimeSpan.FromDays(1);
    public static readonly TimeSpan LocalDeepCheckInterval = TimeSpan.FromDays(7);
    public static readonly TimeSpan LocalPruneInterval = TimeSpan.FromDays(7);
    public static readonly TimeSpan OffsiteCheckInterval = TimeSpan.FromDays(30);
    public static readonly TimeSpan OffsitePruneInterval = TimeSpan.FromDays(30);

    /// <summary>
    /// A nightly run that starts a little earlier than the night before still finds a day gone by.
    /// </summary>
    private static readonly TimeSpan Slack = TimeSpan.FromHours(2);

    private readonly JsonFileStore<MaintenanceRecord> _store;

    public MaintenanceState(string runsFolder)
        => _store = new JsonFileStore<MaintenanceRecord>(Path.Combine(runsFolder, FileName), () => new MaintenanceRecord());

    public MaintenanceRecord Load() => _store.Load();

    public void Save(MaintenanceRecord record) => _store.Save(record);

    public static bool IsDue(DateTimeOffset? last, TimeSpan interval, DateTimeOffset now)
        => last is null || now - last.Value >= interval - Slack;

    /// <summary>Like the static form, and when due tells <paramref name="started"/> first, before the work begins.</summary>
    public bool IsDue(DateTimeOffset? last, TimeSpan interval, DateTimeOffset now, Action<DateTimeOffset> started)
    {
        if (!IsDue(last, interval, now))
        {
            return false;
        }
        started(now);
        return true;
    }
}

using CalvaNix.App.Services.Tray;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;

namespace CalvaNix.App.Services;

/// <summary>The last outcome for each connection — the run outcome file, falling back to the catalogue.</summary>
/// <remarks>The file is preferred; the catalogue is used only where there is no file.</remarks>
public sealed class OutcomeLookup
{
    private readonly RunOutcomeStore _outcomes;
    private readonly BackupCatalogStore _catalog;

    public OutcomeLookup(RunOutcomeStore outcomes, BackupCatalogStore catalog)
    {
        _outcomes = outcomes;
        _catalog = catalog;
    }

    /// <summary>The last outcome for one connection — the run outcome file, falling back to the catalogue.</summary>
    public RunOutcome? Newest(ConnectionProfile profile) =>
        _outcomes.Read(profile.Id) ?? FromCatalog(profile);

    /// <summary>The last outcome for each connection there is one of — the run outcome file, falling back to the catalogue.</summary>
    /// <remarks>The outcome files are read once for all the profiles; a profile with neither a file nor a catalogue record is left out.</remarks>
    public IReadOnlyList<RunOutcome> NewestPerConnection(IEnumerable<ConnectionProfile> profiles)
    {
        var byConnection = new Dictionary<Guid, RunOutcome>();
        foreach (var outcome in _outcomes.All())
            byConnection.TryAdd(outcome.ConnectionId, outcome);
        var result = new List<RunOutcome>();
        foreach (var profile in profiles)
            if (byConnection.TryGetValue(profile.Id, out var outcome))
                result.Add(outcome);
            else if (FromCatalog(profile) is { } fromCatalog)
                result.Add(fromCatalog);
        return result;
    }

    /// <summary>The catalogue's record of the last outcome for one connection, in the word that files carry.</summary>
    /// <remarks>The status is mapped the same way the tray word is. The newest record across the connection's sites
    /// and Servers is taken; its time stands for both the start and the finish, and it is marked as seen.</remarks>
    public RunOutcome? FromCatalog(ConnectionProfile profile)
    {
        var newest = _catalog.Sites.Where(s => s.ConnectionId == profile.Id).Select(s => s.LastOutcome)
            .Concat(_catalog.Servers.Where(s => s.ConnectionId == profile.Id).Select(s => s.LastOutcome))
            .OfType<BackupOutcome>()
            .MaxBy(o => o.At);
        if (newest is null) return null;
        return new()
        {
            ConnectionId = profile.Id,
            ConnectionName = profile.Name,
            Status = TrayText.RunStatusFor(newest.Status),
            StartedAt = newest.At,
            FinishedAt = newest.At,
            Summary = newest.Summary,
            SnapshotId = newest.SnapshotId,
            Seen = true,
        };
    }
}

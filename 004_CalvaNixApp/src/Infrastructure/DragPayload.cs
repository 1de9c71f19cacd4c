using CalvaNix.Core.Model;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.App.Infrastructure;

/// <summary>
/// What a drag between panes carries: the rows, which side they came from, and the connection a
/// download reads from (null for local rows).
/// </summary>
public sealed record DragPayload(
    IReadOnlyList<RemoteEntry> Entries,
    bool FromRemote,
    bool FromHistory,
    ConnectionProfile? Profile);

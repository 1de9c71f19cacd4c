using System;
using CalvaNix.Core.Model;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Sync.Engine;

/// <summary>
/// Size and, where the server reports one, modification time of a file on the server.
/// </summary>
public sealed record RemoteStamp(long Size, DateTimeOffset? Modified)
{
    public static RemoteStamp? From(RemoteEntry? entry) =>
        entry is null ? null : new RemoteStamp(entry.Size, entry.Modified);

    public static RemoteStamp? From(SyncFileState? state) =>
        state is null ? null : new RemoteStamp(state.RemoteSize, state.RemoteModified);

    /// <summary>
    /// Same size, and modification times that are both missing or less than two seconds apart.
    /// </summary>
    public bool Matches(RemoteStamp other)
    {
        if (Size != other.Size)
            return false;
        // A time on one side but not the other is a mismatch. Two missing times match on size
        // alone.
        if (Modified is null || other.Modified is null)
            return Modified is null && other.Modified is null;
        // Strictly under two seconds: 1.9 s apart matches, 2.0 s does not. This absorbs coarse
        // timestamp resolution.
        return Math.Abs((Modified.Value - other.Modified.Value).TotalSeconds) < 2;
    }
}

using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;

namespace CalvaNix.Engine.Jobs;

/// <summary>Where a backup's bytes go: the runs root and the connection's staging folder.</summary>
public sealed record BackupPaths(string RunsRoot, string StagingRoot)
{
    /// <summary>
    /// Both paths derive from the same backup root; staging is kept per connection name.
    /// </summary>
    public static BackupPaths For(string backupRoot, string connectionName) => new(
        StagingLayout.RunsRoot(backupRoot),
        StagingLayout.StagingFor(backupRoot, connectionName));
}

/// <summary>One planned entry of a backup, with the site, database or server it covers.</summary>
public sealed record PlannedItem(
    BackupItemState State,
    Site? Site = null,
    DatabaseSource? Database = null,
    Server? Server = null)
{
    /// <summary>
    /// Id and Kind are read through from State, so they cannot drift apart from it.
    /// </summary>
    public string Id => State.Id;
    public BackupItemKind Kind => State.Kind;
}

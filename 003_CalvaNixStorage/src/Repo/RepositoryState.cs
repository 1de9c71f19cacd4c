namespace CalvaNix.Storage.Repo;

/// <summary>How far the local repository is set up, each state implying the ones before it passed.</summary>
public enum RepositoryState { NoBackupRoot, NotCreated, PassphraseMissing, Ready }

/// <summary>What a folder chosen for a rebuild turned out to be.</summary>
public enum RebuildSourceKind
{
    /// <summary>Nothing of BugOut Backup's.</summary>
    NotARepository,

    /// <summary>A backup folder's own repository, used in place.</summary>
    LocalRepository,

    /// <summary>The second copy (a sync folder, a removable disk), copied into the backup folder.</summary>
    SecondCopy,
}

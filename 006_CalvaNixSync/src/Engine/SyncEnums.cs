namespace CalvaNix.Sync.Engine;

/// <summary>What the first-connection baseline found for one path.</summary>
public enum BaselineVerdict { Identical, Differs, LocalOnly, ServerOnly, LocalUnreadable }

/// <summary>Why a change was held back instead of overwriting or deleting the server's copy.</summary>
public enum ConflictReason { ChangedOnServer, ExistsOnServer, UnverifiedBaseline, ChangedBeforeDelete }

/// <summary>The user's answer to a conflict: push over the server's copy, or leave it and drop the change.</summary>
public enum ConflictResolution { Overwrite, Skip }

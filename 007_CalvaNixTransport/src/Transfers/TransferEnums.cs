namespace CalvaNix.Transport.Transfers;

public enum TransferDirection { Upload, Download }

public enum TransferItemKind { File, Directory }

/// <summary>Where one queued copy stands; Queued is the default, waiting for a worker.</summary>
public enum TransferState { Queued, Running, Done, Failed, Cancelled, Interrupted, Skipped }

/// <summary>The answer to "these already exist": replace them, leave them, or stop the batch.</summary>
public enum OverwriteDecision { Overwrite, Skip, Cancel }

namespace CalvaNix.Engine.Jobs;

/// <summary>
///     A failure that interrupted rather than failed the snapshot, so the run
///     is marked Interrupted for retry rather than Failed. The inner exception
///     is the underlying failure or cancellation.
/// </summary>
internal sealed class RunInterruptedException(string message, Exception inner) : Exception(message, inner);

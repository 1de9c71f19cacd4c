using CalvaNix.Core.Model;

namespace CalvaNix.Engine.Jobs;

/// <summary>
///     An engine failure that carries its <see cref="RunFailure">typed cause</see>,
///     so a retry policy can decide without parsing messages.
/// </summary>
public sealed class RunFailedException(RunFailure failure, string message, Exception inner) : Exception(message, inner)
{
    /// <summary>
    /// The typed cause lets retry decisions rely on this value instead of the message text.
    /// </summary>
    public RunFailure Failure { get; } = failure;
}

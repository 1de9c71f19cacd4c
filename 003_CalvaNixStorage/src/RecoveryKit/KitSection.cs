/*
 * Pairs a heading with its ordered text lines as one immutable section.
 */
namespace CalvaNix.Storage.RecoveryKit;

public sealed record KitSection(string Heading, IReadOnlyList<string> Lines);

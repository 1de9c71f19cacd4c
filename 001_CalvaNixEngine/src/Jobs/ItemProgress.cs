namespace CalvaNix.Engine.Jobs;

/// <summary>Bytes processed so far for one output item.</summary>
public sealed record ItemProgress(string ItemId, long Bytes);

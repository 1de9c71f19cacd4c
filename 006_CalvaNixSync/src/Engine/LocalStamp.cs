using System;

namespace CalvaNix.Sync.Engine;

/// <summary>
/// Size and modification time of a local file.
/// </summary>
public sealed record LocalStamp(long Size, DateTimeOffset Modified);

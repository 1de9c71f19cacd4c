namespace CalvaNix.Core.Model;

/// <summary>
/// Disk usage of one path on the host: the path and its size as text.
/// </summary>
public sealed record DiskUsage(string Path, string Size);

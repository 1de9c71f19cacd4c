namespace CalvaNix.Scanner.Find;

/// <summary>
/// One file left in a site's document tree that looks like a backup rather than part of the site.
/// </summary>
/// <param name="RelativePath">Path relative to the site's document root, using <c>/</c> separators.</param>
/// <param name="Size">The file's size in bytes.</param>
/// <param name="Pattern">A short label for what made it a leftover.</param>
public sealed record Leftover(string RelativePath, long Size, string Pattern);

namespace CalvaNix.Scanner.Check;

/// <summary>
/// One site, with what the scan needs to know about it.
/// </summary>
/// <param name="SiteId">The site's id.</param>
/// <param name="SiteName">The site's configured name.</param>
/// <param name="WebRootFolder">The site's mirrored document tree.</param>
/// <param name="Domain">The domain the site answers at, or null when its name is not a domain.</param>
public sealed record ScanTarget(Guid SiteId, string SiteName, string WebRootFolder, string? Domain);

namespace CalvaNix.Scanner.Find;

/// <summary>
/// Turns a site's configured name and its relative file paths into the URLs a reader would fetch.
/// </summary>
public static class UrlMapper
{
    /// <summary>The environment variable that names test hosts, so the probe can be pointed at a local server with no DNS entry.</summary>
    public const string HostOverrideVariable = "CALVANIX_SCAN_HOSTS";

    /// <summary>
    /// The name to contact a site at, taken from its configured name.
    /// </summary>
    /// <param name="siteName">The site's configured name.</param>
    /// <returns>The name to contact, or null when the site's name is not a domain at all.</returns>
    public static string? DomainFor(string siteName)
    {
        // A trailing dot and upper case are removed, so "Example.COM." becomes "example.com".
        var name = siteName.Trim().TrimEnd('.').ToLowerInvariant();
        // 253 is the longest allowed DNS name; a name with no dot, or with characters outside
        // letters, digits, hyphen and dot, is not a domain.
        if (name.Length == 0 || name.Length > 253 || !name.Contains('.')
            || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.'))
        {
            return null;
        }

        return name.StartsWith("www.", StringComparison.Ordinal) ? name[4..] : name;
    }

    /// <summary>
    /// The addresses to try for a file, in order of preference.
    /// </summary>
    /// <param name="domain">The site's domain.</param>
    /// <param name="relativePath">The file's path relative to the site's document root.</param>
    public static IReadOnlyList<Uri> UrlsFor(string domain, string relativePath)
    {
        // Each segment is escaped on its own, so the slashes stay separators; "old files/a b.bak"
        // becomes "old%20files/a%20b.bak".
        var escaped = string.Join('/', relativePath.Replace('\\', '/').Trim('/').Split('/')
            .Select(Uri.EscapeDataString));

        var overrideHost = OverrideFor(domain);
        if (overrideHost != null)
        {
            // A test host answers on its own, so there is nothing to fall back to.
            return new[] { new Uri($"http://{overrideHost}/{escaped}") };
        }

        // HTTPS is tried first and plain HTTP second, so a site without a certificate can still be
        // probed.
        return new[] { new Uri($"https://{domain}/{escaped}"), new Uri($"http://{domain}/{escaped}") };
    }

    /// <summary>
    /// The address this domain should be reached at, when a site name is routed to a test host instead.
    /// </summary>
    /// <param name="domain">The site's domain.</param>
    /// <param name="setting">The override value to read; defaults to the environment variable.</param>
    internal static string? OverrideFor(string domain, string? setting = null)
    {
        var text = setting ?? Environment.GetEnvironmentVariable(HostOverrideVariable);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // mapped.test=127.0.0.1:8099;another.test=127.0.0.1:8100, so several sites can be pointed at one server at once.
        foreach (var pair in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = pair.IndexOf('=');
            // An entry without a name before "=" is ignored, and names match case-insensitively;
            // the first matching entry wins.
            if (equals > 0 && string.Equals(pair[..equals].Trim(), domain, StringComparison.OrdinalIgnoreCase))
            {
                return pair[(equals + 1)..].Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// A path in the same directory as <paramref name="relativePath" />, with a nonce that names nothing, so the probe can tell a host's generic error page apart from the real 404 the server returns for a path that is simply not there.
    /// </summary>
    public static string ProbePathFor(string relativePath)
    {
        var slash = relativePath.LastIndexOf('/');
        // The probe keeps the leftover's folder, so a rule that applies only in that directory
        // answers it the same way.
        var folder = slash < 0 ? string.Empty : relativePath[..(slash + 1)];
        // The probe ends in '.bak' so a host that decides what to serve by extension answers it the way it would a leftover; the prefix keeps the name one nothing else would use.
        return folder + "bugout-probe-" + Guid.NewGuid().ToString("N")[..10] + ".bak";
    }
}

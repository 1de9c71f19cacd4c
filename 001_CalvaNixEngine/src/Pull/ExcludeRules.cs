using CalvaNix.Core.Model;

namespace CalvaNix.Engine.Pull;

// The default exclude lists and the shapes they are rendered in for the pull strategies: site
// directory patterns, tar '--exclude' patterns, absolute find prune paths and the matching
// './'-relative tar paths.
public static class ExcludeRules
{
    // WordPress cache and upgrade directories, matched under any site root.
    public static readonly IReadOnlyList<string> DefaultSiteDirectories =
    [
        "*/wp-content/cache",
        "*/wp-content/litespeed",
        "*/wp-content/upgrade",
    ];

    // Virtual filesystems, temporary and cache areas, and live database directories that a root
    // pull never archives.
    public static readonly IReadOnlyList<string> DefaultRootPaths =
    [
        "/proc",
        "/sys",
        "/dev",
        "/run",
        "/tmp",
        "/var/tmp",
        "/mnt",
        "/media",
        "/lost+found",
        "/swapfile",
        "/snap",
        "/var/lib/snapd",
        "/var/cache",
        "/var/lib/mysql",
        "/var/lib/postgresql",
        "/var/log/journal",
        "/root/.cache",
        "/root/.npm",
    ];

    // The home pull's own exclude list, relative to the home directory. './.bugout-*' keeps the
    // tool's own markers from travelling as content.
    public static readonly IReadOnlyList<string> DefaultHomeExcludes =
    [
        "./domains",
        "./public_html",
        "./.cache",
        "./.nvm",
        "./.vscode-server",
        "./.cagefs",
        "./.dotnet",
        "./.local",
        "./.subversion",
        "./error_log",
        "./.dbd.*",
        "./.dbp.*",
        "./.bugout-*",
    ];

    // The defaults plus the site's extra excludes, as site-relative patterns. A trailing '/*' or
    // '/' is folded away: '*/wp-content/cache/*' means "the contents", which the directory form
    // already covers.
    public static IReadOnlyList<string> SiteDirectoryPatterns(Site site) =>
    [
        .. DefaultSiteDirectories,
        .. site.ExtraExcludes.Select(TrimContents),
    ];

    // The tar '--exclude' form of the site patterns: the contents of each directory.
    public static IReadOnlyList<string> SiteTarPatterns(Site site) =>
        SiteDirectoryPatterns(site).Select(p => p + "/*").ToList();

    // The root prunes as absolute find paths, with the server's extra excludes appended.
    public static IReadOnlyList<string> RootFindPaths(Server server) =>
    [
        .. DefaultRootPaths,
        .. server.ExtraExcludes.Select(ToAbsolute),
    ];

    // The matching tar exclusions, as the archive names them (relative, './' form). Directory form,
    // not '<dir>/*', so a sibling sharing the prefix is not dropped.
    public static IReadOnlyList<string> RootTarPaths(Server server) =>
        RootFindPaths(server).Select(p => "." + p).ToList();

    private static string TrimContents(string pattern)
    {
        var trimmed = pattern.Trim();
        if (trimmed.EndsWith("/*", StringComparison.Ordinal)) return trimmed[..^2];
        return trimmed.TrimEnd('/');
    }

    // '/etc/some/path/' → '/etc/some/path'; './etc/x' → '/etc/x'; relative text without a leading
    // '/' is assumed to be '/'-anchored, the documented form of the per-root extra exclude.
    private static string ToAbsolute(string path)
    {
        var trimmed = path.Trim().TrimEnd('/');
        // Only the dot is removed, so the leading slash is kept: "./etc/x" becomes "/etc/x".
        if (trimmed.StartsWith("./", StringComparison.Ordinal)) trimmed = trimmed[1..];
        // A blank or "/" entry becomes "/" itself.
        return trimmed.StartsWith('/') ? trimmed : "/" + trimmed;
    }
}

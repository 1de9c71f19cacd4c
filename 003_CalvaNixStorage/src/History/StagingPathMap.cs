using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;

namespace CalvaNix.Storage.History;

/// <summary>
/// Which folder of a snapshot holds which folder of the live server: a site's files under
/// <c>/SITE/files</c>, the home folder under <c>/_home</c>, a server's web roots under
/// <c>/www/NAME/files</c> - the layout the backup planner stages them in. Everything else in a
/// snapshot (dumps, manifests, the root image) has no place on the server.
/// </summary>
public sealed class StagingPathMap
{
    private readonly IReadOnlyList<(string Virtual, string Live)> _roots;

    public StagingPathMap(IReadOnlyList<Site> sites, string? homeDir, Server? server)
    {
        var roots = sites.Select(s => ("/" + StagingLayout.SiteFiles(s.Name), s.RootPath)).ToList();
        if (homeDir is not null)
        {
            roots.Add(("/" + StagingLayout.HomeFolder, homeDir));
        }
        // The same web roots, under the same names, that the planner backs up for a server.
        foreach (var name in (server?.Inventory?.WebRoots ?? []).Where(n => n.Length > 0 && !n.Contains('/')))
        {
            roots.Add(("/" + StagingLayout.WebRootFiles(name), "/var/www/" + name));
        }
        _roots = roots.Select(r => (RemotePath.Normalize(r.Item1), RemotePath.Normalize(r.Item2))).ToList();
    }

    /// <summary>Whether a virtual path is one of the mapped roots itself.</summary>
    public bool IsRoot(string virtualPath) => _roots.Any(r => r.Virtual == RemotePath.Normalize(virtualPath));

    /// <summary>Where a virtual path lives on the server, or null when it has no place there.</summary>
    public string? ToLive(string virtualPath)
    {
        var path = RemotePath.Normalize(virtualPath);
        var root = _roots.FirstOrDefault(r => RemotePath.IsWithin(r.Virtual, path));
        return root.Virtual is null ? null : RemotePath.Combine(root.Live, "./" + path[root.Virtual.Length..]);
    }

    /// <summary>
    /// Where a live path is kept in a snapshot, or null outside every backed-up root. A site inside
    /// the home folder is found under the site, the innermost root.
    /// </summary>
    public string? ToVirtual(string livePath)
    {
        var path = RemotePath.Normalize(livePath);
        var root = _roots.Where(r => RemotePath.IsWithin(r.Live, path)).OrderByDescending(r => r.Live.Length).FirstOrDefault();
        return root.Live is null ? null : RemotePath.Combine(root.Virtual, "./" + path[root.Live.Length..]);
    }

    /// <summary>Whether a live folder contains a backed-up root, rather than being one or lying in one.</summary>
    public bool IsAboveARoot(string livePath)
    {
        var path = RemotePath.Normalize(livePath);
        return _roots.Any(r => r.Live != path && RemotePath.IsWithin(path, r.Live));
    }
}

using System;
using System.Collections.Generic;

namespace CalvaNix.Core.Model;

/// <summary>One folder on the local computer, and (maybe) the website it serves to the world.</summary>
public sealed record Site
{
    /// <summary>
    /// A fresh Guid per construction; a copy made with "with" keeps the original Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Which service connection owns this site.</summary>
    public required Guid ConnectionId { get; init; }

    public required string Name { get; init; }

    /// <summary>The folder on the local computer. Backed up as-is.</summary>
    public required string RootPath { get; init; }

    /// <summary>
    /// The publicly served document root. <c>null</c> = the site has no document root of its own.
    /// May be absolute or relative to <see cref="RootPath"/>.
    /// </summary>
    public string? DocRoot { get; init; }

    /// <summary>The document root as a server path.</summary>
    public string WebRootPath
        => string.IsNullOrEmpty(DocRoot)
            ? RootPath
            : DocRoot.StartsWith('/') ? DocRoot : RootPath.TrimEnd('/') + "/" + DocRoot.Trim('/');

    /// <summary>
    /// The document root relative to <see cref="RootPath"/>.
    /// Empty when there is no document root or it IS the folder; <c>null</c> when an absolute
    /// document root lies outside <see cref="RootPath"/>.
    /// </summary>
    public string? DocRootRelative
    {
        get
        {
            // A null or empty DocRoot means the site is served from RootPath itself, so there is
            // nothing to add.
            if (string.IsNullOrEmpty(DocRoot))
                return string.Empty;

            // A relative DocRoot is taken as lying under RootPath; only its surrounding slashes
            // are dropped.
            if (!DocRoot.StartsWith('/'))
                return DocRoot.Trim('/');

            // Trailing slashes are trimmed so "/srv/site/" and "/srv/site" compare equal to
            // DocRoot.
            var root = RootPath.TrimEnd('/');
            if (DocRoot == root)
                return string.Empty;

            // The "/" suffix stops "/srv/site2/public" counting as inside "/srv/site"; for root
            // "/srv/site", "/srv/site/public" yields "public".
            return DocRoot.StartsWith(root + "/", StringComparison.Ordinal)
                ? DocRoot[(root.Length + 1)..]
                : null;
        }
    }

    /// <summary>Databases belonging to this site.</summary>
    public IReadOnlyList<DatabaseSource> Databases { get; init; } = Array.Empty<DatabaseSource>();

    /// <summary>gitignore-syntax patterns excluded from this site's backups.</summary>
    public IReadOnlyList<string> ExtraExcludes { get; init; } = Array.Empty<string>();

    public bool Enabled { get; init; } = true;

    /// <summary>Left out because the user's licence does not cover it.</summary>
    public bool LeftOutByLicence { get; init; }

    public SiteSource Source { get; init; }

    public BackupOutcome LastOutcome { get; init; }

    public Site()
    {
    }
}

namespace CalvaNix.Sync.Ignore;

/// <summary>
/// The patterns every watch profile ignores regardless of whether it has a <c>.gitignore</c> — the GitHub
/// defaults, plus <c>.svn/</c> and <c>.hg/</c>.
/// </summary>
public static class DefaultIgnores
{
    /// <summary>
    /// Dependency trees, build output and editor scratch files.
    /// </summary>
    /// <remarks>
    /// Chosen because each one is both <i>large</i> and <i>devoid of backup value</i> — rebuildable from
    /// source, so copying it burns transfer and share space for nothing. Notably absent: <c>.env</c>,
    /// <c>.vscode/</c> and <c>.venv/</c>.
    /// </remarks>
    public static readonly IReadOnlyList<string> Patterns =
    [
        "node_modules/",
        ".git/",
        ".svn/",
        ".hg/",
        "bin/",
        "obj/",
        "dist/",
        ".vs/",
        ".idea/",
        "*.tmp",
        "*.swp",
        "*.swo",
        "~*",
        ".DS_Store",
        "Thumbs.db",
        "desktop.ini",

        // The engine's interrupted-upload leftovers, ignored so the watcher's own writes cannot become its
        // next change event.
        "*.bugout-part",
    ];
}

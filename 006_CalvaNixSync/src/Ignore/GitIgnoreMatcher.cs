using System.Collections.Concurrent;

namespace CalvaNix.Sync.Ignore;

/// <summary>
/// The merged, ordered view of every ignore file under one watched root: the GitHub-style defaults, the
/// <c>.gitignore</c>s found while walking that root, and the profile's extra patterns.
/// </summary>
/// <remarks>
/// <para>
/// <b>Order is what makes <c>!</c> mean anything.</b> Later rules win, so the defaults form the floor and
/// nearer <c>.gitignore</c>s — and the profile patterns last — are how a project overrides or re-includes.
/// </para>
/// <para>
/// <see cref="IsIgnored"/> walks down the <i>path</i> rather than the tree, testing each ancestor with
/// <c>isDirectory: true</c> no matter what the leaf is, so re-inclusion beneath an excluded directory is
/// impossible and nothing under one is ever tested against a rule it could not match. Answers are memoised per
/// directory: a directory is decided once, however many of its files are asked about. The cache lives as long
/// as the matcher does.
/// </para>
/// </remarks>
public sealed class GitIgnoreMatcher
{
    private readonly IReadOnlyList<IgnoreRuleSet> _sets;
    private readonly ConcurrentDictionary<string, bool> _directories =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Builds a matcher from already-parsed rule sets, ordered from the root outwards — defaults first, then
    /// each <c>.gitignore</c> in the order a depth-first walk reaches it, then the profile's.
    /// </summary>
    public GitIgnoreMatcher(IEnumerable<IgnoreRuleSet> sets)
    {
        // The list is copied once here, so later additions to the caller's list do not change this
        // matcher's order or answers.
        _sets = sets.ToList();
    }

    /// <summary>
    /// The rule sets this matcher evaluates, in order, so a caller describing a verdict can name the file that
    /// made it rather than showing its own input back.
    /// </summary>
    public IReadOnlyList<IgnoreRuleSet> RuleSets => _sets;

    /// <summary>
    /// Reports whether <paramref name="relativePath"/> should be left out of backup, matching <c>.gitignore</c>
    /// semantics — including what an excluded <i>ancestor</i> means for a child.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every ancestor is tested as a directory, shallowest first, giving up at the first one already excluded.
    /// An ancestor that is itself ignored settles its descendants, so re-inclusion there is impossible: a
    /// <c>!foder/</c> underneath an excluded directory cannot bring anything back.
    /// </para>
    /// <para>
    /// Answers are memoised per directory: a directory is decided once, however many of its files are asked
    /// about, and a concurrent first ask on one directory simply decides it twice — the decision is
    /// deterministic, so the race has no visible cost.
    /// </para>
    /// </remarks>
    /// <param name="relativePath">The path, relative to the watch folder, using <c>/</c> or <c>\</c>.</param>
    /// <param name="isDirectory">
    /// Whether the path names a directory. Matters for patterns ending in <c>/</c> — a directory-only pattern
    /// never matches a file, so <c>node_modules/</c> cannot ignore a file that happens to be named
    /// <c>node_modules</c>.
    /// </param>
    public bool IsIgnored(string relativePath, bool isDirectory)
    {
        string path = Normalize(relativePath);
        // An empty path, or one made only of slashes, names the watch root itself, which is never
        // ignored.
        if (path.Length == 0)
        {
            return false;
        }

        int slash = -1;
        while ((slash = path.IndexOf('/', slash + 1)) >= 0)
        {
            // Test every ancestor as a directory, shallowest first, and give up at the first one already
            // excluded. Each ancestor's answer is cached.
            string prefix = path[..slash];
            // The static lambda with the matcher passed as state avoids allocating a closure on
            // every ancestor lookup.
            if (_directories.GetOrAdd(prefix, static (p, self) => self.Decide(p, isDirectory: true), this))
            {
                return true;
            }
        }

        // Files are not cached: there are far more of them than directories, and each is asked
        // about rarely.
        return isDirectory
            ? _directories.GetOrAdd(path, static (p, self) => self.Decide(p, isDirectory: true), this)
            : Decide(path, isDirectory: false);
    }

    /// <summary>
    /// Evaluates every rule set against an already-normalised, slash-separated path.
    /// </summary>
    private bool Decide(string path, bool isDirectory)
    {
        // The last matching rule decides; a path that no rule matches is not ignored.
        bool? ignored = null;

        foreach (IgnoreRuleSet set in _sets)
        {
            // A `.gitignore` only governs files under its own directory; an `API/.gitignore` says nothing
            // about anything in `WEB/`. The root set always applies, with the path left as it stands.
            string relative;
            // An empty base marks the defaults and the profile list, which see the full
            // watch-relative path.
            if (set.BaseDirectory.Length == 0)
            {
                relative = path;
            }
            else if (path.StartsWith(set.BaseDirectory + "/", StringComparison.Ordinal))
            {
                relative = path[(set.BaseDirectory.Length + 1)..];
            }
            else
            {
                continue;
            }

            foreach (IgnorePattern pattern in set.Patterns)
            {
                if (pattern.Matches(relative, isDirectory))
                {
                    // Every rule is tested, not just until the first match, because a later match
                    // overrides an earlier one.
                    ignored = !pattern.Negated;
                }
            }
        }

        // Null here means no rule matched at all, which counts as kept.
        return ignored ?? false;
    }

    /// <summary>
    /// For example "\src\bin\" becomes "src/bin", the key form used for caching and prefix tests.
    /// </summary>
    internal static string Normalize(string relativePath) =>
        relativePath.Replace('\\', '/').Trim('/');
}

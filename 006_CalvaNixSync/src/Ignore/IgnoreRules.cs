namespace CalvaNix.Sync.Ignore;

/// <summary>
/// The ignore configuration for one watched folder — a convenience over <see cref="GitIgnoreMatcher"/>, which
/// is the evaluator and the single place <c>.gitignore</c> semantics are implemented.
/// </summary>
public sealed class IgnoreRules
{
    private IgnoreRules(string root, GitIgnoreMatcher matcher, IReadOnlyList<string> gitignoreFiles)
    {
        Root = root;
        Matcher = matcher;
        GitignoreFiles = gitignoreFiles;
    }

    /// <summary>The watched folder these rules were loaded for.</summary>
    public string Root { get; }

    /// <summary>
    /// The full <c>.gitignore</c> evaluator. Exposed so a caller can name the rule set behind a verdict —
    /// information this convenience wrapper does not otherwise surface.
    /// </summary>
    public GitIgnoreMatcher Matcher { get; }

    /// <summary>Every <c>.gitignore</c> consulted, root first.</summary>
    public IReadOnlyList<string> GitignoreFiles { get; }

    /// <summary>Reports whether a path should be left out of backup. See <see cref="GitIgnoreMatcher.IsIgnored"/>.</summary>
    public bool IsIgnored(string relativePath, bool isDirectory) => Matcher.IsIgnored(relativePath, isDirectory);

    /// <summary>
    /// Loads the rules for one watch profile.
    /// </summary>
    /// <param name="rootFolder">The folder being watched.</param>
    /// <param name="useGitignore">
    /// Whether to gather <c>.gitignore</c> files from the tree. The GitHub-style <see cref="DefaultIgnores"/>
    /// apply regardless; this only adds the project's own rules on top.
    /// </param>
    /// <param name="extraPatterns">The profile's own pattern list.</param>
    public static IgnoreRules Load(string rootFolder, bool useGitignore, IReadOnlyList<string> extraPatterns)
    {
        // Paths on macOS and Linux are case-sensitive, so `Build/` has no business ignoring `build/`. On
        // Windows case does not matter.
        bool ignoreCase = OperatingSystem.IsWindows();

        // The defaults go first so that every .gitignore and the profile list can override them.
        List<IgnoreRuleSet> sets = [IgnoreRuleSet.Parse("", DefaultIgnores.Patterns, "defaults", ignoreCase)];
        List<string> files = [];

        // With no root folder present only the defaults and profile patterns apply; no error is
        // raised.
        if (useGitignore && Directory.Exists(rootFolder))
        {
            // Passing the same list down lets each nested .gitignore be appended after its
            // parents, keeping nearer rules later.
            Walk(root: rootFolder, directory: rootFolder, relative: "", sets, files, ignoreCase);
        }

        if (extraPatterns.Count > 0)
        {
            // Written last, so a profile's own entries override anything any .gitignore said.
            sets.Add(IgnoreRuleSet.Parse("", extraPatterns, "profile", ignoreCase));
        }

        return new IgnoreRules(rootFolder, new GitIgnoreMatcher(sets), files);
    }

    /// <summary>
    /// Depth-first walk that picks up <c>.gitignore</c> files as it goes, applying each one only to the
    /// subtree it governs, and never descending into a directory that is already known to be ignored.
    /// </summary>
    private static void Walk(
        string root,
        string directory,
        string relative,
        List<IgnoreRuleSet> sets,
        List<string> files,
        bool ignoreCase)
    {
        string gitignore = Path.Combine(directory, ".gitignore");
        if (File.Exists(gitignore))
        {
            try
            {
                sets.Add(IgnoreRuleSet.Parse(relative, File.ReadAllLines(gitignore), gitignore, ignoreCase));
                // The file is recorded only after it parses, so GitignoreFiles lists just the ones
                // whose rules are in force.
                files.Add(gitignore);
            }
            catch (IOException)
            {
                // An unreadable ignore file is not a reason to refuse to back anything up.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // A new matcher is built per directory because the rule list has grown; its cache starts
        // empty and reflects only rules gathered so far.
        GitIgnoreMatcher matcher = new(sets);

        IEnumerable<string> children;
        try
        {
            children = Directory.EnumerateDirectories(directory);
        }
        catch (IOException)
        {
            // An unreadable directory keeps whatever rules were already gathered and simply
            // contributes no subtrees.
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }

        foreach (string child in children)
        {
            string name = Path.GetFileName(child);
            // The relative path is built with "/" whatever the platform separator, matching the
            // form rule sets expect.
            string childRelative = relative.Length == 0 ? name : relative + "/" + name;

            // Skip a directory the rules already exclude — nothing beneath it can be re-included.
            if (matcher.IsIgnored(childRelative, isDirectory: true))
            {
                continue;
            }

            try
            {
                // File.Exists/Directory.EnumerateDirectories follow links and may walk outside the watch
                // folder; a reparse point is simply not descended.
                if (new DirectoryInfo(child).LinkTarget != null)
                {
                    continue;
                }
            }
            catch (IOException)
            {
                // A directory whose link status cannot be read is skipped rather than risk
                // descending somewhere unknown.
                continue;
            }

            Walk(root, child, childRelative, sets, files, ignoreCase);
        }
    }

}

/*
 * Table tests for two pure rules. GitIgnoreMatcher is built from one rule set parsed from
 * newline-separated lines. ServerHashes.Parse reads sha256sum-style lines into a map keyed by file
 * path.
 */
using CalvaNix.Sync.Engine;
using CalvaNix.Sync.Ignore;

namespace CalvaNix.Tests.Sync;

/// <summary>The pure rules the sync jobs rest on: which paths stay home, and how server hashes read back.</summary>
public sealed class SyncRulesTests
{
    /// <summary>
    /// The rows cover these behaviours. A pattern without a slash matches at any depth. A trailing
    /// slash matches only directories, but files inside them are ignored. A leading slash anchors
    /// to the base, and "*" does not cross "/". A negation cannot re-include a file inside an
    /// excluded directory. [!a] is a negated class, and "\#" and "\ " are escapes. A base directory
    /// of "api" scopes the rules to that folder.
    /// </summary>
    [Theory]
    [InlineData("", "*.tmp", "a/b/c.tmp", false, true)]
    [InlineData("", "*.tmp", "a/c.tmp.bak", false, false)]
    [InlineData("", "node_modules/", "node_modules", false, false)]
    [InlineData("", "node_modules/", "web/node_modules/x.js", false, true)]
    [InlineData("", "/build", "src/build", true, false)]
    [InlineData("", "/build", "build/out.js", false, true)]
    [InlineData("", "docs/*.md", "docs/a/b.md", false, false)]
    [InlineData("", "a/**", "a/b/c", false, true)]
    [InlineData("", "**/cache", "x/y/cache", true, true)]
    [InlineData("", "*.log\n!keep.log", "keep.log", false, false)]
    [InlineData("", "logs/\n!logs/a.log", "logs/a.log", false, true)]
    [InlineData("", "[!a]b.txt", "cb.txt", false, true)]
    [InlineData("", "[!a]b.txt", "ab.txt", false, false)]
    [InlineData("", "\\#x\n# comment", "#x", false, true)]
    [InlineData("", "foo\\ ", "foo ", false, true)]
    [InlineData("api", "*.txt", "api/a.txt", false, true)]
    [InlineData("api", "*.txt", "web/a.txt", false, false)]
    public void Gitignore_rules_decide_what_stays_home(string baseDirectory, string lines, string path, bool isDirectory, bool ignored)
    {
        // ignoreCase: false, so these rows match case-sensitively.
        var matcher = new GitIgnoreMatcher([IgnoreRuleSet.Parse(baseDirectory, lines.Split('\n'), "test", ignoreCase: false)]);
        Assert.Equal(ignored, matcher.IsIgnored(path, isDirectory));
    }

    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest as sha256sum prints it.
    /// </summary>
    private const string Hash = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08";

    /// <summary>
    /// A leading "./" is dropped from the name. A leading backslash marks an escaped name, where
    /// "\n" is a newline and "\\" a backslash. A line whose hash field is not a valid digest yields
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData(Hash + "  ./a b.txt", "a b.txt")]
    [InlineData("\\" + Hash + "  a\\nb", "a\nb")]
    [InlineData("\\" + Hash + "  a\\\\nb", "a\\nb")]
    [InlineData("hash  x", null)]
    public void Server_hash_lines_name_the_file_they_cover(string line, string? path)
    {
        var parsed = ServerHashes.Parse(line + "\n");
        Assert.Equal(path is null ? [] : [path], parsed.Keys);
    }
}

using System.Text.RegularExpressions;

namespace CalvaNix.Core.SshConfig;

/// <summary>A block of an OpenSSH client configuration: one or more Host patterns and their directives.</summary>
/// <remarks>
/// The raw layer keeps every directive in the file as written: Resolve applies the substitutions and the first-value-wins rule that
/// turn patterns and lines into a single host's settings.
/// </remarks>
public sealed class SshConfigBlock(IReadOnlyList<string> patterns, bool isMatchBlock = false)
{
    /// <summary>The directives of the block, as keyword and value, in file order.</summary>
    public List<KeyValuePair<string, string>> Directives { get; } = new List<KeyValuePair<string, string>>();

    /// <summary>The pattern tokens on the Host (or Match) line: each may be a name, a wildcard pattern, or a negation.</summary>
    public IReadOnlyList<string> Patterns { get; } = patterns;

    /// <summary>True for a Match block: its directives are recorded, its condition is not evaluated.</summary>
    public bool IsMatchBlock { get; } = isMatchBlock;

    /// <summary>The patterns a saved profile may name: concrete names, never wildcards or negations.</summary>
    public IEnumerable<string> ConcretePatterns => Patterns.Where(p => p.IndexOfAny(WildcardChars) < 0);

    /// <summary>Whether this block applies to the host.</summary>
    /// <remarks>
    /// Per ssh_config(5): positive patterns accumulate into a match and a single negation denies it, so "*.example.com !bad.example.com"
    /// matches every host of the domain except bad.example.com, but a name no pattern names matches nothing. A Match block answers
    /// nothing: its directives are recorded but its condition is not evaluated.
    /// </remarks>
    public bool Matches(string alias)
    {
        if (IsMatchBlock)
        {
            // Match blocks never apply, so their directives never reach Resolve.
            return false;
        }

        var positive = false;
        foreach (var pattern in Patterns)
        {
            // Only a leading ! negates the pattern; the rest of the pattern is matched as a glob.
            var negated = pattern.StartsWith('!');
            var glob = negated ? pattern[1..] : pattern;
            if (!GlobMatches(glob, alias))
            {
                continue;
            }

            if (negated)
            {
                // A matching negation denies the block even when a positive pattern has already
                // matched.
                return false;
            }

            positive = true;
        }

        // A block whose only patterns are negations never matches, because no positive pattern
        // sets this flag.
        return positive;
    }

    /// <summary>Glob matching with * and ?, anchored at both ends, case-insensitive.</summary>
    internal static bool GlobMatches(string pattern, string value)
    {
        // Escaping first keeps dots and other regex characters literal, so "a.b*" becomes
        // ^a\.b.*$.
        var regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*", StringComparison.Ordinal)
                                               .Replace(@"\?", ".", StringComparison.Ordinal) + "$";
        // The one-second limit makes a pathological pattern throw RegexMatchTimeoutException
        // instead of hanging.
        return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// The ! is included so that a negation is never offered as a concrete host name.
    /// </summary>
    private static readonly char[] WildcardChars = ['*', '?', '!'];
}

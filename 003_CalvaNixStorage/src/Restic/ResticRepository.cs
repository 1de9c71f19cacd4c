using System.Text.RegularExpressions;

namespace CalvaNix.Storage.Restic;

public sealed partial class ResticRepository
{
    /// <summary>Two lowercase hex digits: restic's data/ shard folders.</summary>
    [GeneratedRegex("^[0-9a-f]{2}$")]
    internal static partial Regex TwoHexDigitsRegex();

    /// <summary>Sixty-four lowercase hex digits: restic's object ids.</summary>
    [GeneratedRegex("^[0-9a-f]{64}$")]
    internal static partial Regex SixtyFourHexDigitsRegex();
}

namespace CalvaNix.Core.SshConfig;

/// <summary>The settings ssh would use for one host alias, directives already resolved.</summary>
/// <remarks>
/// Per ssh_config(5) the first value obtained for a keyword wins over every later match, values accumulate across all the blocks the
/// host matches, and IdentityFile paths accumulate too. Directives without a property of their own travel in <see cref="Other"/>.
/// </remarks>
public sealed record SshConfigEntry
{
    /// <summary>The alias the entry resolves: the name ssh connects by.</summary>
    public required string Alias { get; init; }

    /// <summary>The HostName the alias connects to after token expansion (the alias itself when no block names one).</summary>
    public required string HostName { get; init; }

    /// <summary>The effective Port: 22 when no block sets one.</summary>
    public int Port { get; init; } = 22;

    /// <summary>The effective User, or null when no block sets one.</summary>
    public string? User { get; init; }

    /// <summary>Every IdentityFile path of the blocks the host matches, in offer order, with ~ and tokens already expanded.</summary>
    public IReadOnlyList<string> IdentityFiles { get; init; } = [];

    /// <summary>The effective IdentitiesOnly: true or false, or null when no block sets one (yes/true and no/false both count).</summary>
    public bool? IdentitiesOnly { get; init; }

    /// <summary>The effective ServerAliveInterval in seconds, or null when no block sets one.</summary>
    public int? ServerAliveInterval { get; init; }

    /// <summary>The effective ServerAliveCountMax, or null when no block sets one.</summary>
    public int? ServerAliveCountMax { get; init; }

    /// <summary>Every other directive the matching blocks set, by its keyword name, first value wins.</summary>
    public IReadOnlyDictionary<string, string> Other { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
}

using System.Globalization;

namespace CalvaNix.Core.SshConfig;

/// <summary>A parsed OpenSSH client configuration: the file's blocks in order, kept as written.</summary>
public sealed class SshConfig
{
    /// <summary>The blocks in file order.</summary>
    public SshConfig(IReadOnlyList<SshConfigBlock> blocks, string homeDirectory, string localUser)
    {
        Blocks = blocks;
        HomeDirectory = homeDirectory;
        LocalUser = localUser;
    }

    /// <summary>The parsed blocks, in file order: never reordered on output.</summary>
    public IReadOnlyList<SshConfigBlock> Blocks { get; }

    /// <summary>The account's home directory, which expands the ~ and the %d token in IdentityFile paths.</summary>
    public string HomeDirectory { get; }

    /// <summary>The local account name, which expands the %u token, and %r when no User is set.</summary>
    public string LocalUser { get; }

    /// <summary>Every name a saved profile can go by: each distinct concrete pattern of a Host line, wildcards and negations left out.</summary>
    public IReadOnlyList<string> ConcreteHosts => Blocks
        .Where(b => !b.IsMatchBlock)
        .SelectMany(b => b.ConcretePatterns)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>The settings ssh would use for a connection to the host the name matches.</summary>
    /// <remarks>
    /// Per ssh_config(5), the first obtained value for each keyword wins and values accumulate over every matching block to the end of
    /// the file; IdentityFile paths accumulate too (every key offered, in order). The %-tokens expand in HostName and IdentityFile,
    /// and ~ expands in IdentityFile; every other value is kept as written.
    /// </remarks>
    public SshConfigEntry Resolve(string alias)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var identityFiles = new List<string>();

        foreach (var block in Blocks)
        {
            if (!block.Matches(alias))
            {
                continue;
            }

            foreach (var (key, value) in block.Directives)
            {
                // The keys are compared ordinally in lowercase, so this assumes the parser has
                // already lowercased the keywords.
                if (key == "identityfile")
                {
                    // Every IdentityFile is kept, duplicates included, in file order.
                    identityFiles.Add(value);
                }
                else
                {
                    // TryAdd keeps the first value, which implements first-obtained-wins over
                    // later blocks.
                    values.TryAdd(key, value);
                }
            }
        }

        // HostName expands with %h as the alias itself and port 22, because neither the final host
        // nor the port is known yet.
        var hostName = values.TryGetValue("hostname", out var rawHostName) ? ExpandTokens(rawHostName, alias, alias, null, 22) : alias;
        // A port that does not parse as a number falls back to 22 silently.
        var port = values.TryGetValue("port", out var rawPort) && int.TryParse(rawPort, out var parsedPort) ? parsedPort : 22;
        var user = values.TryGetValue("user", out var rawUser) ? rawUser : null;
        var other = new Dictionary<string, string>(StringComparer.Ordinal);
        // The keywords that have typed properties are left out, so each setting appears in only
        // one place.
        foreach (var (key, value) in values.Where(kv => kv.Key is not ("hostname" or "port" or "user" or "identitiesonly" or "serveraliveinterval" or "serveralivecountmax")))
        {
            other[key] = value;
        }

        return new SshConfigEntry
        {
            Alias = alias,
            HostName = hostName,
            Port = port,
            User = user,
            IdentityFiles = identityFiles.Select(f => ExpandPath(ExpandTokens(f, alias, hostName, user, port))).ToList(),
            IdentitiesOnly = values.TryGetValue("identitiesonly", out var rawOnly) ? ParseYesNo(rawOnly) : null,
            ServerAliveInterval = values.TryGetValue("serveraliveinterval", out var rawInterval) && int.TryParse(rawInterval, out var interval) ? interval : null,
            ServerAliveCountMax = values.TryGetValue("serveralivecountmax", out var rawMax) && int.TryParse(rawMax, out var max) ? max : null,
            Other = other
        };
    }

    /// <summary>
    /// Any value other than yes, true, no or false becomes null, the same as unset.
    /// </summary>
    private static bool? ParseYesNo(string value) => value.ToLowerInvariant() switch { "yes" or "true" => true, "no" or "false" => false, _ => null };

    private string ExpandTokens(string value, string alias, string hostName, string? user, int port)
    {
        if (!value.Contains('%'))
        {
            return value;
        }

        // %% is parked as a NUL first so a literal percent is not read as a token, e.g. "100%%h"
        // gives "100%h".
        return value
            .Replace("%%", "\0", StringComparison.Ordinal)
            .Replace("%h", hostName, StringComparison.Ordinal)
            .Replace("%n", alias, StringComparison.Ordinal)
            .Replace("%p", port.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("%r", user ?? LocalUser, StringComparison.Ordinal)
            .Replace("%u", LocalUser, StringComparison.Ordinal)
            .Replace("%d", HomeDirectory, StringComparison.Ordinal)
            .Replace("\0", "%", StringComparison.Ordinal);
    }

    private string ExpandPath(string path)
    {
        if (path == "~")
        {
            return HomeDirectory;
        }

        // Only a leading ~ alone or ~ followed by a separator expands; ~user forms are kept as
        // written.
        return path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith(@"~\", StringComparison.Ordinal)
            ? Path.Combine(HomeDirectory, path[2..].Replace('/', Path.DirectorySeparatorChar))
            : path;
    }
}

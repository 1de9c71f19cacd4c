/*
 * Discovers what a remote connection offers. When exec is available it runs one shell script and
 * parses the tagged output into ScriptFacts, then fills any gaps through the filesystem interface.
 * The home directory and the domains folder fall back to filesystem calls when the script gives
 * nothing. A domains folder produces one shortcut per site directory. Transport failures become
 * readable notes in the ProbeReport instead of exceptions, so a restricted or filesystem-only host
 * still yields a CapabilitySet.
 */
using CalvaNix.Core.Model;
using CalvaNix.Core.Paths;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Transport.Probe;

public sealed record ProbeReport(
    CapabilitySet Capabilities,
    IReadOnlyList<RemoteShortcut> Shortcuts,
    IReadOnlyList<string> Notes);

/// <summary>
/// Establishes what a connection can do: tools and filesystem layout over shell access,
/// with filesystem-only fallbacks. All volatile findings are downgraded to "not a capability".
/// </summary>
public sealed class CapabilityProbe
{
    private readonly ILogger<CapabilityProbe> _logger;

    public CapabilityProbe(ILogger<CapabilityProbe> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The tools CalvaNix knows how to use, searched in priority order.
    /// </summary>
    public static readonly IReadOnlyList<string> Tools =
    [
        "mariadb-dump", "mysqldump", "mysql", "mariadb", "php",
        "tar", "gzip", "rsync", "pg_dump", "sqlite3", "bash",
    ];

    /// <summary>
    /// Each output line is a key, a space and a value. Tool lines appear in the order of Tools
    /// because the loop walks that list, and a tool not found by command -v prints nothing.
    /// </summary>
    internal static string Script { get; } =
        "for t in " + string.Join(' ', Tools) + "; do if command -v \"$t\" >/dev/null 2>&1; then echo \"tool $t\"; fi; done" +
        "\necho \"uname $(uname -sr 2>/dev/null)\"" +
        "\necho \"home $HOME\"" +
        "\nif [ -d \"$HOME/domains\" ]; then echo \"domains yes\"; fi\n";

    /// <summary>Inspects a connection; <paramref name="exec"/> may be null for filesystem-only hosts.</summary>
    public async Task<ProbeReport> ProbeAsync(
        IFileSystem fileSystem, IRemoteExec? exec, CancellationToken cancellationToken)
    {
        var notes = new List<string>();
        var facts = new ScriptFacts();

        if (exec is not null)
        {
            try
            {
                // The script text is handed to sh -s. Only a successful run replaces the default
                // facts and sets Exec, so a non-zero exit leaves Exec false and the tool list
                // empty.
                var result = await exec.RunTextAsync("sh -s", Script, cancellationToken).ConfigureAwait(false);
                if (result.Succeeded)
                {
                    facts = ParseScriptOutput(result.StandardOutput);
                    facts.Exec = true;
                }
                else
                {
                    notes.Add($"Shell command returned exit code {result.ExitCode}: {result.StandardError.Trim()}");
                }
            }
            catch (TransportException ex)
            {
                // Only TransportException is turned into a note here; any other exception type
                // propagates out of the probe.
                notes.Add($"Shell access unavailable: {ex.Message}");
                _logger.LogInformation(ex, "Capability probe: exec unavailable");
            }
        }

        // Home is null when there is no exec, the run failed or the script printed an empty HOME,
        // and then the filesystem's initial directory is used.
        var home = facts.Home ?? await fileSystem.GetInitialDirectoryAsync(cancellationToken).ConfigureAwait(false);
        var domainsPath = RemotePath.Combine(home, "domains");
        // A missing domains line is not taken as proof of absence: the folder is checked directly,
        // with transport errors counted as absent.
        if (!facts.HasDomains)
        {
            facts.HasDomains = await SafeExistsAsync(fileSystem, domainsPath, cancellationToken).ConfigureAwait(false);
        }

        var shortcuts = facts.HasDomains
            ? await DetectSitesAsync(fileSystem, domainsPath, notes, cancellationToken).ConfigureAwait(false)
            : Array.Empty<RemoteShortcut>();

        var capabilities = new CapabilitySet
        {
            Sftp = fileSystem.Scheme == "sftp",
            Exec = facts.Exec,
            Tools = facts.Tools,
            Uname = facts.Uname,
            HomeDirectory = home,
            HasDomainsLayout = facts.HasDomains,
            ProbedAt = DateTimeOffset.UtcNow,
        };
        return new ProbeReport(capabilities, shortcuts, notes);
    }

    internal static ScriptFacts ParseScriptOutput(string output)
    {
        var facts = new ScriptFacts();
        var tools = new List<string>();
        // Trimming each line also strips a trailing carriage return from CRLF output.
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.Trim();
            var space = line.IndexOf(' ', StringComparison.Ordinal);
            // A line with no space after trimming is skipped. For example, "home " from an empty
            // HOME trims to "home" and leaves Home null. Unknown keys fall through the switch
            // unused.
            if (space <= 0) continue;
            var key = line[..space];
            var value = line[(space + 1)..].Trim();
            switch (key)
            {
                case "tool":
                    tools.Add(value);
                    break;
                case "uname":
                    facts.Uname = value.Length == 0 ? null : value;
                    break;
                case "home":
                    facts.Home = value.Length == 0 ? null : value;
                    break;
                case "domains":
                    // Later lines overwrite earlier ones for uname, home and domains, while every
                    // tool line is appended, duplicates included. Only the exact value yes sets
                    // HasDomains.
                    facts.HasDomains = value == "yes";
                    break;
            }
        }

        facts.Tools = tools;
        return facts;
    }

    private static async Task<bool> SafeExistsAsync(IFileSystem fileSystem, string path, CancellationToken cancellationToken)
    {
        try
        {
            return await fileSystem.ExistsAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (TransportException)
        {
            return false;
        }
    }

    private async Task<IReadOnlyList<RemoteShortcut>> DetectSitesAsync(
        IFileSystem fileSystem, string domainsPath, List<string> notes, CancellationToken cancellationToken)
    {
        var shortcuts = new List<RemoteShortcut>();
        try
        {
            var entries = await fileSystem.ListAsync(domainsPath, cancellationToken).ConfigureAwait(false);
            // Only directories and symlinks are kept, sorted case-insensitively, so shortcuts come
            // out in name order whatever order the server lists them in.
            foreach (var entry in entries
                .Where(e => e.Kind is EntryKind.Directory or EntryKind.Symlink)
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
            {
                var docroot = RemotePath.Combine(entry.FullPath, "public_html");
                var exists = await SafeExistsAsync(fileSystem, docroot, cancellationToken).ConfigureAwait(false);
                // For example, domains/example.org containing public_html yields a shortcut to
                // domains/example.org/public_html; without that folder, the shortcut points at
                // domains/example.org itself.
                var shortcutTarget = exists ? docroot : entry.FullPath;
                shortcuts.Add(new RemoteShortcut(entry.Name, shortcutTarget, ShortcutSource.Detected));
            }
        }
        catch (TransportException ex)
        {
            // A listing failure adds a note and returns whatever shortcuts were gathered, which is
            // an empty list when ListAsync itself threw.
            notes.Add($"Could not list {domainsPath}: {ex.Message}");
            _logger.LogInformation(ex, "Capability probe: could not list {Path}", domainsPath);
        }

        return shortcuts;
    }

    /// <summary>
    /// Mutable holder for parsed script results; its defaults mean no exec, no tools, no home and
    /// no domains layout.
    /// </summary>
    internal sealed class ScriptFacts
    {
        public bool Exec { get; set; }
        public string? Uname { get; set; }
        public string? Home { get; set; }
        public bool HasDomains { get; set; }
        public IReadOnlyList<string> Tools { get; set; } = Array.Empty<string>();
    }
}

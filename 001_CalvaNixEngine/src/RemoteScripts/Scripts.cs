using System.Collections.Concurrent;
using System.Reflection;
using System.Text;

namespace CalvaNix.Engine.RemoteScripts;

// The remote Bash surface, embedded in the assembly.
//
// The scripts are streamed to 'bash -s' over stdin rather than copied to the remote host and
// executed there, so no file is created on the server.
public static class Scripts
{
    public const string DbTool = "dbtool.sh";
    public const string VpsDiscover = "vps-discover.sh";
    public const string VpsMariaDb = "vps-mariadb.sh";
    public const string VpsPg = "vps-pg.sh";
    public const string VpsSqlite = "vps-sqlite.sh";
    public const string VpsSysInfo = "vps-sysinfo.sh";
    public const string VpsFs = "vps-fs.sh";
    public const string VpsCount = "vps-count.sh";
    public const string List = "list.sh";

    // Every embedded script.
    public static readonly IReadOnlyList<string> All =
    [
        DbTool, VpsDiscover, VpsMariaDb, VpsPg, VpsSqlite, VpsSysInfo, VpsFs, VpsCount, List,
    ];

    /// <summary>
    /// Shared across threads; GetOrAdd may run Load more than once under contention, which is
    /// harmless because it is idempotent.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);

    // The script text with LF line endings and a final newline, whatever line endings the
    // checkout used.
    public static string Get(string name) => Cache.GetOrAdd(name, Load);

    // A fresh read-only stream per call; the caller disposes it.
    public static Stream Open(string name) =>
        new MemoryStream(Encoding.UTF8.GetBytes(Get(name)), writable: false);

    // Arguments are shell-quoted; '--' ends bash's own options.
    public static string CommandLine(params string[] arguments) =>
        CalvaNix.Core.Paths.ShellQuote.Command("bash -s --", arguments);

    private static string Load(string name)
    {
        var assembly = typeof(Scripts).GetTypeInfo().Assembly;
        // The resource name includes the "RemoteScripts/" prefix, so it depends on how the project
        // names its embedded resources.
        using var stream = assembly.GetManifestResourceStream("RemoteScripts/" + name)
            ?? throw new FileNotFoundException("Embedded script not found: " + name);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // CRLF becomes LF because bash reading from stdin would treat a trailing carriage return
        // as part of each command.
        var text = reader.ReadToEnd().Replace("\r\n", "\n", StringComparison.Ordinal);
        // Adds a final newline so the last command is terminated when bash reads to end of input.
        return text.EndsWith('\n') ? text : text + "\n";
    }
}

using System.Globalization;
using CalvaNix.Core.Model;

namespace CalvaNix.Engine.Discovery;

/// <summary>
/// One database as the scripts report it:
/// <c>schema \t mariadb|postgres \t name \t tables [\t size in MB]</c>.
/// </summary>
public sealed record SchemaLine(string Engine, string Name, int TableCount, double? SizeMb);

/// <summary>Reads what the remote scripts print, so discovery and the dump rung read it alike.</summary>
public static class DiscoveryParsers
{
    /// <summary>
    /// A schema line, as dbtool.sh count and vps-discover.sh print it; null when the line is
    /// missing or not in that shape, so a caller can tell "unknown" from a count of zero.
    /// </summary>
    public static SchemaLine? ParseSchemaLine(string? line)
    {
        var fields = line?.Trim().Split('\t') ?? [];
        if (fields is not ["schema", { Length: > 0 } engine, { Length: > 0 } name, var count, ..]
            || !int.TryParse(count, NumberStyles.None, CultureInfo.InvariantCulture, out var tables))
            return null;
        double? size = fields.Length > 4 && double.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var mb) ? mb : null;
        return new SchemaLine(engine, name, tables, size);
    }

    /// <summary>
    /// What vps-discover.sh prints: one fact per line, <c>key \t value…</c>. Keys: user, hostname,
    /// os; tool, service, docker-container, docker-volume, web-config, web-root (a bare folder name
    /// under /var/www), sqlite (a file path); schema (a schema line); size (<c>path \t size</c>);
    /// note (a sentence for the person).
    /// </summary>
    public static (ServerInventory Inventory, IReadOnlyList<string> Notes) ParseInventory(string output, DateTimeOffset now)
    {
        string? user = null, hostname = null, os = null;
        var lists = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        List<DatabaseSummary> maria = [], postgres = [];
        List<DiskUsage> sizes = [];
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var tab = line.IndexOf('\t');
            if (tab <= 0) continue;
            var (key, value) = (line[..tab], line[(tab + 1)..]);
            switch (key)
            {
                case "user": user = value; break;
                case "hostname": hostname = value; break;
                case "os": os = value; break;
                case "schema" when ParseSchemaLine(line) is { Engine: "mariadb" or "postgres" } schema:
                    (schema.Engine == "mariadb" ? maria : postgres).Add(new DatabaseSummary(schema.Name, schema.TableCount, schema.SizeMb));
                    break;
                case "size" when value.Split('\t') is [var path, var size]:
                    sizes.Add(new DiskUsage(path, size));
                    break;
                default:
                    if (!lists.TryGetValue(key, out var list)) lists[key] = list = [];
                    list.Add(value);
                    break;
            }
        }

        IReadOnlyList<string> All(string key) => lists.TryGetValue(key, out var list) ? list : [];
        var inventory = new ServerInventory
        {
            User = user ?? "", Hostname = hostname ?? "", OsName = os ?? "",
            Tools = All("tool"), Services = All("service"),
            DockerContainers = All("docker-container"), DockerVolumes = All("docker-volume"),
            WebConfigs = All("web-config"), WebRoots = All("web-root"),
            MariaDbDatabases = maria, PostgresDatabases = postgres, SqliteFiles = All("sqlite"),
            Sizes = sizes, DiscoveredAt = now,
        };
        return (inventory, All("note"));
    }
}

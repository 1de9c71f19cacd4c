using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CalvaNix.Core.Settings;

/// <summary>
/// A settings property outside the public contract.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class InternalStateAttribute : Attribute
{
}

/// <summary>
/// One JSON file, shared by reference, versioned where the document carries a SchemaVersion.
/// </summary>
/// <remarks>
/// Versioning is by shape: a document type with an int SchemaVersion runs through the migrations before it is handed
/// to the binder. Documents without that property (heartbeat) upgrade nothing.
/// </remarks>
public sealed class JsonFileStore<T> where T : class
{
    /// <summary>
    /// Shared by every store and the heartbeat file so enums are written as names and null members
    /// are omitted.
    /// </summary>
    public static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    // Decided once, from the type's own surface.
    private static readonly bool Versioned = typeof(T).GetProperty("SchemaVersion")?.PropertyType == typeof(int);

    private readonly Func<T> _createDefault;
    private readonly object _gate = new();

    public JsonFileStore(string path, Func<T> createDefault)
    {
        Path = path;
        _createDefault = createDefault;
    }

    public string Path { get; }

    /// <summary>Where a corrupt file was moved, after a Load (null when the file was fine or absent).</summary>
    public string? QuarantinedPath { get; private set; }

    /// <summary>The loaded document came from a newer publication.</summary>
    public bool FromNewerVersion { get; private set; }

    /// <summary>The version the loaded file carried before the run of migrations (0 when absent or corrupt).</summary>
    public int LoadedVersion { get; private set; }

    public T Load()
    {
        lock (_gate)
        {
            QuarantinedPath = null;
            FromNewerVersion = false;
            LoadedVersion = 0;

            // A missing file yields the default without writing it; the first Save creates it.
            if (!File.Exists(Path)) return _createDefault();

            try
            {
                var json = ReadShared(Path);

                // Documents without an int SchemaVersion skip migration and bind directly.
                if (!Versioned)
                {
                    return JsonSerializer.Deserialize<T>(json, SerializerOptions) ?? _createDefault();
                }

                JsonNode? node = JsonNode.Parse(json);
                // Migration edits the parsed tree in place before binding, so the binder only ever
                // sees the current shape.
                var migration = Migrations.Upgrade(node);
                LoadedVersion = migration.From;
                FromNewerVersion = migration.NewerThanApp;

                // A JSON literal null binds to null and falls back to the default instead of
                // returning null.
                return (node is not null ? JsonSerializer.Deserialize<T>(node, SerializerOptions) : null) ?? _createDefault();
            }
            catch (JsonException)
            {
                // Only malformed JSON is moved aside; IO and permission errors propagate to the
                // caller.
                QuarantinedPath = Quarantine();
                return _createDefault();
            }
        }
    }

    /// <summary>Whole-file write via a temp file and a move.</summary>
    public void Save(T value)
    {
        lock (_gate)
        {
            var directory = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            var temporary = Path + ".tmp";
            // Writes beside the target so the move below stays on one volume and replaces the file
            // in one step.
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, SerializerOptions));
            File.Move(temporary, Path, overwrite: true);
        }
    }

    // Shared read (FileShare.Read | Write | Delete) so a reader never blocks another process.
    private static string ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private string Quarantine()
    {
        // Second resolution: two quarantines in the same second overwrite each other's copy.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        var target = $"{Path}.corrupt-{stamp}";
        File.Move(Path, target, overwrite: true);
        return target;
    }
}

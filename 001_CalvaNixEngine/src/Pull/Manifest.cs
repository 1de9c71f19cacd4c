using System.Globalization;
using System.Text;

namespace CalvaNix.Engine.Pull;

/// <summary>
/// The server's listing of one tree, as list.sh prints it: one record per regular file,
/// <c>path \t size \t mtime</c>, the path relative to the listed root, the mtime in Unix seconds
/// (a fraction is dropped). Records end with NUL, or with a newline when the listing holds no NUL.
/// </summary>
public sealed class Manifest
{
    private Manifest(IReadOnlyList<ManifestEntry> entries, IReadOnlyList<string> warnings)
    {
        Entries = entries;
        Warnings = warnings;
    }

    public IReadOnlyList<ManifestEntry> Entries { get; }

    /// <summary>Records that could not be read; they are left out of <see cref="Entries"/>.</summary>
    public IReadOnlyList<string> Warnings { get; }

    public static Manifest Parse(ReadOnlySpan<byte> listing)
    {
        var entries = new List<ManifestEntry>();
        var bad = new List<string>();
        var end = listing.Contains((byte)0) ? (byte)0 : (byte)'\n';
        foreach (var record in Encoding.UTF8.GetString(listing).Split((char)end, StringSplitOptions.RemoveEmptyEntries))
        {
            // Read from the right, so a tab inside a file name stays part of the path.
            var mtimeAt = record.LastIndexOf('\t');
            var sizeAt = mtimeAt > 0 ? record.LastIndexOf('\t', mtimeAt - 1) : -1;
            var path = sizeAt > 0 ? MirrorPaths.Normalize(record[..sizeAt]) : null;
            if (path is null
                || !long.TryParse(record[(sizeAt + 1)..mtimeAt], NumberStyles.None, CultureInfo.InvariantCulture, out var size)
                || !decimal.TryParse(record[(mtimeAt + 1)..].TrimEnd('\r'), NumberStyles.Number, CultureInfo.InvariantCulture, out var mtime))
            {
                bad.Add(record);
                continue;
            }
            entries.Add(new ManifestEntry(path, size, (long)decimal.Floor(mtime)));
        }

        IReadOnlyList<string> warnings = bad.Count == 0
            ? []
            : [$"{bad.Count} listing record(s) unreadable, e.g. '{bad[0]}'"];
        return new Manifest(entries, warnings);
    }

    /// <summary>Writes the listing, one newline-ended record per file, for the run's records.</summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var text = new StringBuilder();
        foreach (var entry in Entries)
            text.Append(entry.Path).Append('\t').Append(entry.Size.ToString(CultureInfo.InvariantCulture))
                .Append('\t').Append(entry.Mtime.ToString(CultureInfo.InvariantCulture)).Append('\n');
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
    }
}

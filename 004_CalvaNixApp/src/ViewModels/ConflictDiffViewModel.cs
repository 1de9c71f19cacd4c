using System.IO;
using System.Text;
using CalvaNix.App.Infrastructure;
using CalvaNix.Sync.Engine;
using DiffPlex;
using DiffPlex.DiffBuilder;

namespace CalvaNix.App.ViewModels;

/// <summary>What one line of the side-by-side comparison says.</summary>
public enum DiffRowKind
{
    /// <summary>Both versions say the same.</summary>
    Unchanged,
    /// <summary>Only the local file has this line.</summary>
    OnlyLocal,
    /// <summary>Only the server copy has this line.</summary>
    OnlyServer,
    /// <summary>The line is there, but it says something different.</summary>
    Changed,
}

/// <summary>
/// One row of the diff: a line number and text on each side. A blank side has a null number.
/// </summary>
public sealed record DiffRowViewModel(
    int? LocalLine,
    string LocalText,
    int? ServerLine,
    string ServerText,
    DiffRowKind Kind)
{
    /// <summary>Only the local file has this line.</summary>
    public bool OnlyLocal => Kind == DiffRowKind.OnlyLocal;

    /// <summary>Only the server copy has this line.</summary>
    public bool OnlyServer => Kind == DiffRowKind.OnlyServer;
}

/// <summary>
/// What the conflict window shows about one conflict: the server copy's metadata,
/// and a line-by-line comparison with your local file for text files.
/// </summary>
/// <remarks>
/// Binary files (a NUL in the first 8 KB) get "compare sizes and times" instead of a diff.
/// </remarks>
public sealed class ConflictDiffViewModel
{
    /// <summary>Larger than this and no diff is attempted — compare sizes and times instead.</summary>
    public const long MaxTextBytes = 2L * 1024 * 1024;

    private ConflictDiffViewModel(
        Conflict conflict, string siteName, string? localPath, string? serverCopyPath,
        bool isText, IReadOnlyList<DiffRowViewModel> rows, string serverInfo, string localInfo)
    {
        Conflict = conflict;
        SiteName = siteName;
        LocalPath = localPath;
        ServerCopyPath = serverCopyPath;
        IsText = isText;
        Rows = rows;
        ServerInfo = serverInfo;
        LocalInfo = localInfo;
    }

    /// <summary>The conflict this compares.</summary>
    public Conflict Conflict { get; }

    /// <summary>Its site.</summary>
    public string SiteName { get; }

    /// <summary>Your local copy on an absolute path, or null when you deleted it.</summary>
    public string? LocalPath { get; }

    /// <summary>The fetched server copy; null when there is none.</summary>
    public string? ServerCopyPath { get; }

    /// <summary>True when every version that is there is small and text, so the diff below is filled in.</summary>
    public bool IsText { get; }

    /// <summary>False when there is no server copy.</summary>
    public bool HasServerCopy => ServerCopyPath != null;

    /// <summary>
    /// True when there is no diff, so the view shows "compare sizes and times" instead.
    /// </summary>
    public bool IsBinary => !IsText;

    /// <summary>The two columns, line for line. Empty for a binary file.</summary>
    public IReadOnlyList<DiffRowViewModel> Rows { get; }

    /// <summary>The right column's caption, e.g. "Server: 68.2 MB, 2026-07-19 08:00".</summary>
    public string ServerInfo { get; }

    /// <summary>The left column's caption, e.g. "Here: 12.0 KB, 2026-07-20 11:04".</summary>
    public string LocalInfo { get; }

    public string Title => $"Conflict: {Conflict.RelativePath}";
    public string Headline => $"{SiteName} · {Conflict.RelativePath} — {Conflict.Summary}";
    public string OverwriteLabel => Conflict.IsDeletion ? "Delete on server" : "Overwrite server";

    /// <summary>How many rows differ between the two.</summary>
    public int ChangedLines => Rows.Count(r => r.Kind != DiffRowKind.Unchanged);

    /// <summary>The diff's summary in words, e.g. "3 lines differ.".</summary>
    public string Summary => !IsText ? "Not a text file: compare sizes and times."
        : ChangedLines == 0 ? "The two versions have the same text."
        : ChangedLines == 1 ? "1 line differs."
        : $"{ChangedLines:N0} lines differ.";

    /// <summary>
    /// Builds the comparison: reads the fetched server copy (if any) and your local
    /// file (if any), decides text vs binary, and diffs when the sides that are there are text.
    /// </summary>
    public static async Task<ConflictDiffViewModel> LoadAsync(
        Conflict conflict, string siteName, string? localPath, string? serverCopyPath,
        CancellationToken cancellationToken)
    {
        var server = serverCopyPath != null && File.Exists(serverCopyPath)
            ? await ReadAsync(serverCopyPath, cancellationToken) : ((long Bytes, string? Text)?)null;
        var local = localPath != null && File.Exists(localPath)
            ? await ReadAsync(localPath, cancellationToken) : ((long Bytes, string? Text)?)null;
        // Text only when at least one side exists and every side that exists has text. One text
        // side and one missing side still get a diff against an empty string.
        var isText = (server != null || local != null)
            && (server == null || server.Value.Text != null)
            && (local == null || local.Value.Text != null);

        // A missing side is diffed as empty text, so every row of the present side comes out as
        // only local or only server.
        var rows = isText
            ? DiffLines(server?.Text ?? string.Empty, local?.Text ?? string.Empty)
            : Array.Empty<DiffRowViewModel>();

        // With no fetched copy, the caption falls back to the size and time the conflict recorded
        // for the server, or says "missing" when there is none.
        var serverInfo = server != null
            ? $"Server: {Formatting.Bytes(server.Value.Bytes)}, {Formatting.LocalTime(conflict.Remote.Modified)}"
            : $"Server: {(conflict.Remote != null ? $"{Formatting.Bytes(conflict.Remote.Size)}, {Formatting.LocalTime(conflict.Remote.Modified)}" : "missing")}";
        // A missing local file reads "deleted" only when the conflict is a deletion; otherwise it
        // reads "missing".
        var localInfo = local == null
            ? $"Here: {(conflict.IsDeletion ? "deleted" : "missing")}"
            : $"Here: {Formatting.Bytes(local.Value.Bytes)}, {Formatting.LocalTime(conflict.Local?.Modified)}";

        return new ConflictDiffViewModel(
            conflict, siteName, localPath, serverCopyPath, isText, rows, serverInfo, localInfo);
    }

    /// <summary>
    /// Diffs the two texts line by line, the server text on the old side and the
    /// local text on the new side. A line that is blank on the server side only
    /// exists locally, and one that is blank on the local side only exists on the server.
    /// </summary>
    public static IReadOnlyList<DiffRowViewModel> DiffLines(string serverText, string localText)
    {
        var model = new SideBySideDiffBuilder(new Differ()).BuildDiffModel(
            oldText: serverText, newText: localText, ignoreWhitespace: false);

        // Side-by-side models pad both sides to the same number of lines, so the old side's count
        // sets the row count; the padding below covers a shorter new side.
        var rows = new List<DiffRowViewModel>(model.OldText.Lines.Count);

        for (var i = 0; i < model.OldText.Lines.Count; i++)
        {
            var oldLine = model.OldText.Lines[i];
            // A missing new line is treated as imaginary, so that row counts as only on the
            // server.
            var newLine = i < model.NewText.Lines.Count
                ? model.NewText.Lines[i]
                : new DiffPlex.DiffBuilder.Model.DiffPiece(null, DiffPlex.DiffBuilder.Model.ChangeType.Imaginary, null);

            // An imaginary piece is padding for a line that only the other side has. The first
            // matching arm wins, so a row with both sides imaginary counts as only local.
            var kind = (oldLine.Type, newLine.Type) switch
            {
                (DiffPlex.DiffBuilder.Model.ChangeType.Unchanged, DiffPlex.DiffBuilder.Model.ChangeType.Unchanged)
                    => DiffRowKind.Unchanged,
                (DiffPlex.DiffBuilder.Model.ChangeType.Imaginary, _)
                    => DiffRowKind.OnlyLocal,
                (_, DiffPlex.DiffBuilder.Model.ChangeType.Imaginary)
                    => DiffRowKind.OnlyServer,
                _ => DiffRowKind.Changed,
            };

            // Padding pieces carry a null position and null text, so that side shows a blank cell
            // with no line number.
            rows.Add(new DiffRowViewModel(
                newLine.Position, newLine.Text ?? string.Empty,
                oldLine.Position, oldLine.Text ?? string.Empty,
                kind));
        }

        return rows;
    }

    /// <summary>
    /// Reads a file for comparison: its size, and its text when the first 8 KB have no NUL.
    /// Files larger than <see cref="MaxTextBytes"/> are not read and have no text.
    /// </summary>
    internal static async Task<(long Bytes, string? Text)> ReadAsync(string path, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        // A file over 2 MB is never opened, so its text stays null and the whole conflict counts
        // as binary, even when it is text.
        if (info.Length > MaxTextBytes)
        {
            return (info.Length, null);
        }

        // Sharing read, write and delete lets the sync engine or another program keep using the
        // file while it is compared.
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, useAsync: true);
        // Sized from the length taken before opening; if the file shrinks meanwhile the loop stops
        // at end of file and the array is trimmed, and if it grows only the first length bytes are
        // read.
        var bytes = new byte[(int)info.Length];
        var read = 0;
        while (read < bytes.Length)
        {
            var chunk = await stream.ReadAsync(bytes.AsMemory(read), cancellationToken);
            if (chunk == 0) break;
            read += chunk;
        }
        // Keeps the reported size and the decoded text in line with what was actually read, not
        // with the earlier length.
        Array.Resize(ref bytes, read);

        // Any file without a NUL in its first 8 KB is decoded as UTF-8; bytes that are not valid
        // UTF-8 become replacement characters instead of failing.
        return (bytes.Length, LooksLikeText(bytes) ? Encoding.UTF8.GetString(bytes) : null);
    }

    /// <summary>True when the first 8 KB look like text — no NUL byte.</summary>
    internal static bool LooksLikeText(ReadOnlySpan<byte> bytes)
    {
        // Only the first 8 KB are checked, so a NUL after that point still counts as text. An
        // empty file has no NUL and counts as text.
        var sample = bytes.Length > 8192 ? bytes[..8192] : bytes;
        return sample.IndexOf((byte)0) < 0;
    }
}

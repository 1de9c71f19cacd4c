namespace CalvaNix.App.Services;

/// <summary>What one launch of the program asks the copy that is already running to do.</summary>
/// <param name="Command">What to do — <see cref="Backup"/> or <see cref="Show"/>.</param>
/// <param name="Names">The connections the request is about; empty for the whole program.</param>
/// <remarks>The request is one line of fields joined with the Unit Separator, which is not a character a
/// folder name can carry; empty names are dropped when it is read back.</remarks>
public sealed record InstanceRequest(string Command, IReadOnlyList<string> Names)
{
    /// <summary>Backs up what was dragged onto the program.</summary>
    public const string Backup = "backup";

    /// <summary>Brings the copy that is already running to the front and stops (<see cref="App.Program"/>).</summary>
    public const string Show = "show";

    /// <summary>What the request is written as — the Unit Separator, which no folder name carries.</summary>
    private const char Separator = '\u001F';

    /// <summary>The request as the one line it is handed over as.</summary>
    public string ToLine() => string.Join(Separator, new[] { Command }.Concat(Names));

    /// <summary>The request a line is written as (<see cref="App.Program.Main"/>).</summary>
    public static InstanceRequest Parse(string line)
    {
        // Only a trailing line break is removed, since the line may arrive with one; the first
        // field is always the command, even when the line is empty.
        var fields = line.TrimEnd('\r', '\n').Split(Separator);
        // Empty fields, such as those made by doubled separators, are dropped, so a name list
        // never holds an empty entry.
        return new(fields[0], fields.Skip(1).Where(p => p.Length > 0).ToList());
    }
}

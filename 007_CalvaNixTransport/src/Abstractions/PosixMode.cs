namespace CalvaNix.Transport.Abstractions;

/// <summary>
/// Converts a mode between its number (0o755 = 493), the decimal number whose digits read as the
/// octal mode (755, as FluentFTP and SSH.NET take it), and the text the user types ("755").
/// </summary>
public static class PosixMode
{
    /// <summary>493 → 755.</summary>
    public static int ToOctalDigits(int mode) => int.Parse(Convert.ToString(mode & 4095, 8));

    /// <summary>755 → 493; null when a digit is 8 or 9 or the number is negative (no mode known).</summary>
    public static int? FromOctalDigits(int digits) =>
        digits >= 0 && TryParseOctalString(digits.ToString(System.Globalization.CultureInfo.InvariantCulture), out int mode) ? mode : null;

    /// <summary>493 → "755".</summary>
    public static string ToOctalString(int mode) => Convert.ToString(mode & 4095, 8).PadLeft(3, '0');

    /// <summary>"755" or "0755" → 493; false for anything that is not one to four octal digits.</summary>
    public static bool TryParseOctalString(string text, out int mode)
    {
        mode = 0;
        if (text.Length is 0 or > 4 || text.Any(c => c is < '0' or > '7'))
        {
            return false;
        }
        mode = Convert.ToInt32(text, 8);
        return true;
    }
}

/// <summary>Checks a file or folder name the user typed before it is sent.</summary>
public static class EntryNames
{
    private static readonly char[] WindowsInvalid = ['<', '>', ':', '"', '|', '?', '*', '\\'];

    /// <summary>What is wrong with the name, or null when it can be used.</summary>
    public static string? Validate(string name, bool remote)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Enter a name.";
        }
        if (name is "." or "..")
        {
            return "That name is reserved.";
        }
        if (name.Contains('/') || name.Contains('\0'))
        {
            return "A name cannot contain / .";
        }
        if (!remote && (name.IndexOfAny(WindowsInvalid) >= 0 || name.EndsWith(' ') || name.EndsWith('.')))
        {
            return "A name on this PC cannot contain < > : \" | ? * \\ or end in a space or a dot.";
        }
        return null;
    }
}

using System.Globalization;
using System.Text;
using MySqlConnector;

namespace CalvaNix.Engine.Dump;

/// <summary>Formats database values as SQL literals for the rung-4 MariaDB dump.</summary>
internal static class SqlValueFormatter
{
    /// <summary>
    /// Lookup of 256 two-digit upper-case hex strings, indexed by byte value, so each byte appends
    /// without formatting.
    /// </summary>
    private static readonly string[] Hex = Enumerable.Range(0, 256).Select(i => i.ToString("X2", CultureInfo.InvariantCulture)).ToArray();

    /// <summary>The name quoted for use inside a backtick delimited MariaDB identifier.</summary>
    public static string QuoteIdentifier(string name) => "`" + name.Replace("`", "``", StringComparison.Ordinal) + "`";

    /// <summary>Appends one column value as a SQL literal.</summary>
    /// <remarks>
    /// Strings go in with backslash escapes, byte arrays as 0xHEX and BIT values as b'...'.
    /// </remarks>
    public static void Append(StringBuilder sb, object? value, string dataTypeName)
    {
        // Case order matters: the BIT ulong case must come before the general integer case or BIT
        // values would print as decimals.
        switch (value)
        {
            case null or DBNull:
                sb.Append("NULL");
                break;
            case string s:
                AppendQuoted(sb, s);
                break;
            case byte[] bytes:
                AppendHex(sb, bytes);
                break;
            case bool b:
                // Booleans become 1 and 0.
                sb.Append(b ? '1' : '0');
                break;
            case MySqlDateTime mySqlDateTime:
                AppendMySqlDateTime(sb, mySqlDateTime, dataTypeName);
                break;
            case DateTime dateTime:
                sb.Append('\'');
                // DATE columns drop the time part; other values gain six fractional digits only
                // when there are sub-second ticks, e.g. 12:00:00.5 gives "12:00:00.500000".
                sb.Append(dataTypeName.Equals("DATE", StringComparison.OrdinalIgnoreCase)
                    ? dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : dateTime.ToString(dateTime.Ticks % TimeSpan.TicksPerSecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture));
                sb.Append('\'');
                break;
            case DateOnly dateOnly:
                sb.Append('\'').Append(dateOnly.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('\'');
                break;
            case TimeSpan time:
                AppendTime(sb, time);
                break;
            case TimeOnly timeOnly:
                AppendTime(sb, timeOnly.ToTimeSpan());
                break;
            case ulong number when dataTypeName.StartsWith("BIT", StringComparison.OrdinalIgnoreCase):
                // The cast to long keeps every bit, so a full 64-bit value still prints as 64
                // binary digits rather than failing.
                sb.Append("b'").Append(Convert.ToString((long)number, 2)).Append('\'');
                break;
            case decimal d:
                sb.Append(d.ToString(CultureInfo.InvariantCulture));
                break;
            case double d:
                // "R" keeps enough digits for the value to round-trip when the dump is loaded
                // back.
                sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                break;
            case float f:
                sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
                break;
            case sbyte or byte or short or ushort or int or uint or long or ulong:
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
            case Guid guid:
                AppendQuoted(sb, guid.ToString());
                break;
            default:
                // Any other type falls back to its invariant string form, quoted; a null
                // conversion becomes an empty string.
                AppendQuoted(sb, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
                break;
        }
    }

    /// <summary>
    /// Backslash-escapes the characters that can break a single-quoted MariaDB string; Ctrl-Z
    /// becomes \Z, and all else passes through unchanged.
    /// </summary>
    public static void AppendQuoted(StringBuilder sb, string value)
    {
        sb.Append('\'');
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '\\': sb.Append("\\\\"); break;
                case '\'': sb.Append("\\'"); break;
                case '\0': sb.Append("\\0"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\u001A': sb.Append("\\Z"); break;
                default: sb.Append(ch); break;
            }
        }
        sb.Append('\'');
    }

    public static void AppendHex(StringBuilder sb, byte[] bytes)
    {
        // An empty blob is written as '' because "0x" with no digits is not a valid literal.
        if (bytes.Length == 0)
        {
            sb.Append("''");
            return;
        }
        sb.Append("0x");
        foreach (var b in bytes)
            sb.Append(Hex[b]);
    }

    private static void AppendMySqlDateTime(StringBuilder sb, MySqlDateTime value, string dataTypeName)
    {
        var dateOnly = dataTypeName.Equals("DATE", StringComparison.OrdinalIgnoreCase);
        sb.Append('\'');
        sb.Append(value.Year.ToString("D4", CultureInfo.InvariantCulture)).Append('-')
            .Append(value.Month.ToString("D2", CultureInfo.InvariantCulture)).Append('-')
            .Append(value.Day.ToString("D2", CultureInfo.InvariantCulture));
        if (!dateOnly)
        {
            sb.Append(' ')
                .Append(value.Hour.ToString("D2", CultureInfo.InvariantCulture)).Append(':')
                .Append(value.Minute.ToString("D2", CultureInfo.InvariantCulture)).Append(':')
                .Append(value.Second.ToString("D2", CultureInfo.InvariantCulture));
            // Fraction digits appear only when non-zero, so whole-second values keep the plain
            // form.
            if (value.Microsecond != 0)
                sb.Append('.').Append(value.Microsecond.ToString("D6", CultureInfo.InvariantCulture));
        }
        sb.Append('\'');
    }

    private static void AppendTime(StringBuilder sb, TimeSpan value)
    {
        var negative = value < TimeSpan.Zero;
        var magnitude = negative ? value.Negate() : value;
        sb.Append('\'');
        if (negative)
            sb.Append('-');
        // TotalHours is used so durations over a day keep going, e.g. 1 day 2 h gives "26:00:00";
        // a negative span is written as '-' plus its magnitude.
        sb.Append(((long)magnitude.TotalHours).ToString("D2", CultureInfo.InvariantCulture)).Append(':')
            .Append(magnitude.Minutes.ToString("D2", CultureInfo.InvariantCulture)).Append(':')
            .Append(magnitude.Seconds.ToString("D2", CultureInfo.InvariantCulture));
        // Sub-second ticks reduced to microseconds, e.g. 5,000,000 ticks gives 500000, printed as
        // ".500000".
        var micro = magnitude.Ticks % TimeSpan.TicksPerSecond / (TimeSpan.TicksPerMicrosecond);
        if (micro != 0)
            sb.Append('.').Append(micro.ToString("D6", CultureInfo.InvariantCulture));
        sb.Append('\'');
    }
}

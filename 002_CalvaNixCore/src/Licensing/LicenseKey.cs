using System.Buffers.Binary;
using System.Security.Cryptography;

namespace CalvaNix.Core.Licensing;

/// <summary>
/// A licence key. Sixteen bytes are signed. The key is those sixteen bytes plus the
/// signature (16 + 64 = 80 bytes), written in Crockford Base32 groups of eight:
/// sixteen groups, 128 characters.
///
/// What the customer types:
///     BOB1-XXXXXXXX-XXXXXXXX-…
///
/// The sixteen bytes, little-endian:
///
///     1  format            must be 1
///     4  serial            uint32
///     1  tier
///     1  kind              see <see cref="LicenseKind"/>
///     2  site override     uint16, 0 = no override
///     1  machine limit     byte
///     2  issued            days since <see cref="Epoch"/>
///     2  updates until     days since <see cref="Epoch"/>
///     2  valid until       days since <see cref="Epoch"/>, 0 = no hard end date
/// </summary>
public static class LicenseKey
{
    public const string Prefix = "BOB1";
    public const byte FormatVersion = 1;

    public const int PayloadLength = 16;
    public const int SignatureLength = 64;

    /// <summary>The number of Base32 characters in a key, without the prefix: 80 bytes in 16 groups of 8.</summary>
    public const int CharacterCount = 128;

    /// <summary>The day the key's dates count from.</summary>
    public static readonly DateOnly Epoch = new(2026, 1, 1);

    /// <summary>
    /// The sixteen bytes that are signed. Dates are little-endian days since
    /// <see cref="Epoch"/>.
    /// </summary>
    public static byte[] Payload(License license)
    {
        ArgumentNullException.ThrowIfNull(license);

        byte[] payload = new byte[PayloadLength];
        payload[0] = FormatVersion;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(1, 4), license.Serial);
        payload[5] = (byte)license.Tier;
        payload[6] = (byte)license.Kind;
        // A null site limit is written as 0, and FromPayload reads 0 back as null, so a limit of
        // zero cannot be stored.
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(7, 2), (ushort)(license.SiteLimit ?? 0));
        payload[9] = (byte)license.MachineLimit;
        // Days throws for the epoch day itself or anything earlier, so every date written here
        // must be 2026-01-02 or later.
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(10, 2), Days(license.IssuedOn));
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(12, 2), Days(license.UpdatesUntil));
        // A missing end date is written as 0. Days never returns 0, so 0 can only mean no end
        // date.
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(14, 2), license.ValidUntil is { } d ? Days(d) : (ushort)0);
        return payload;
    }

    /// <summary>Rebuild a license from bytes <see cref="Payload"/> produced elsewhere.</summary>
    public static License FromPayload(ReadOnlySpan<byte> payload)
    {
        // Length and format byte are checked before any field is read.
        if (payload.Length != PayloadLength || payload[0] != FormatVersion)
        {
            throw new FormatException("Not a format-1 licence payload.");
        }

        ushort site = BinaryPrimitives.ReadUInt16LittleEndian(payload[7..9]);
        ushort valid = BinaryPrimitives.ReadUInt16LittleEndian(payload[14..16]);
        return new License(
            Serial: BinaryPrimitives.ReadUInt32LittleEndian(payload[1..5]),
            Tier: (LicenseTier)payload[5],
            Kind: (LicenseKind)payload[6],
            SiteLimit: site == 0 ? null : site,
            MachineLimit: payload[9],
            IssuedOn: Date(BinaryPrimitives.ReadUInt16LittleEndian(payload[10..12])),
            UpdatesUntil: Date(BinaryPrimitives.ReadUInt16LittleEndian(payload[12..14])),
            ValidUntil: valid == 0 ? null : Date(valid));
    }

    /// <summary>
    /// 80 signed bytes as groups of 8 in Crockford Base32, written for a human:
    ///
    ///     BOB1-XXXXXXXX-XXXXXXXX-…      (sixteen groups, 128 characters)
    /// </summary>
    public static string Format(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> signature)
    {
        if (payload.Length != PayloadLength || signature.Length != SignatureLength)
        {
            throw new ArgumentException(
                $"A key is {PayloadLength} payload bytes and a {SignatureLength}-byte signature.");
        }

        byte[] raw = new byte[PayloadLength + SignatureLength];
        payload.CopyTo(raw);
        signature.CopyTo(raw.AsSpan(PayloadLength));

        // 80 bytes are 640 bits, which encode to exactly 128 characters, so the split into groups
        // of 8 leaves no remainder.
        string base32 = Base32Crockford.Encode(raw);
        string[] groups = new string[base32.Length / 8];
        for (int i = 0; i < groups.Length; i++)
        {
            groups[i] = base32.Substring(i * 8, 8);
        }

        return Prefix + "-" + string.Join("-", groups);
    }

    /// <summary>
    /// Break what was typed into its payload and signature. The caller does the
    /// verifying.
    ///
    /// What this refuses is only what could not possibly be a key.
    /// </summary>
    public static KeyParts? Parse(string text, out KeyProblem problem)
    {
        // Dashes, spaces and lower case are dropped here, so grouping and case never affect the
        // result.
        string key = Compact(text);
        if (key.Length == 0)
        {
            problem = KeyProblem.NotAKey;
            return null;
        }

        // Both sides are normalized, so "B0BI" or "bobl" still counts as the prefix. Without any
        // prefix, only exactly 128 characters are accepted.
        if (key.Length >= Prefix.Length &&
            Normalize(key[..Prefix.Length]) == Normalize(Prefix))
        {
            key = key[Prefix.Length..];
        }
        else if (key.Length != CharacterCount)
        {
            problem = KeyProblem.NotAKey;
            return null;
        }

        if (key.Length != CharacterCount)
        {
            // The prefix was there, but a character was dropped or added.
            problem = KeyProblem.TypedWrong;
            return null;
        }

        // Null means the text did not decode as Crockford Base32.
        byte[]? raw = Base32Crockford.Decode(key);
        if (raw is null)
        {
            problem = KeyProblem.TypedWrong;
            return null;
        }

        // The first decoded byte is the payload's format byte. A higher value means a later
        // format; anything else is a typing slip.
        if (raw[0] != FormatVersion)
        {
            problem = raw[0] > FormatVersion ? KeyProblem.NewerFormat : KeyProblem.TypedWrong;
            return null;
        }

        problem = KeyProblem.None;
        // First 16 bytes are the payload, the remaining 64 the signature, still unverified.
        return new KeyParts(raw[..PayloadLength], raw[PayloadLength..]);
    }

    /// <summary>What the customer typed with everything but letters and digits removed, upper-cased.</summary>
    public static string Compact(string text)
    {
        // Null or blank input becomes empty, which Parse reports as NotAKey.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        return new string(text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    /// <summary>Reads O as 0 and I or L as 1, so a mistyped prefix still matches.</summary>
    private static string Normalize(string text) =>
        text.Replace('O', '0').Replace('I', '1').Replace('L', '1');

    private static ushort Days(DateOnly date)
    {
        // Example: 2026-01-02 gives 1. 2026-01-01 gives 0 and is refused.
        int days = date.DayNumber - Epoch.DayNumber;
        if (days < 1 || days > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(date), $"{date:yyyy-MM-dd} is outside the key's date range.");
        }

        return (ushort)days;
    }

    /// <summary>
    /// Inverse of Days: 1 gives 2026-01-02.
    /// </summary>
    private static DateOnly Date(ushort days) => Epoch.AddDays(days);
}

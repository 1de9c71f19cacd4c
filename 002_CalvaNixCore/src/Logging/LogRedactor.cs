using CalvaNix.Core.Licensing;
using System.Text.RegularExpressions;

namespace CalvaNix.Core.Logging;

/// <summary>
/// Takes secrets out of text before it is logged, shown or sent: passwords and passphrases
/// given as name=value, private key blocks, licence keys, and credentials inside URLs.
/// </summary>
public static partial class LogRedactor
{
    private const string Hidden = "[redacted]";

    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        text = PrivateKeyBlock().Replace(text, Hidden);
        text = LicenceKey().Replace(text, Hidden);
        text = UrlCredentials().Replace(text, m => m.Groups[1].Value + Hidden + "@");
        return NamedSecret().Replace(text, m => m.Groups[1].Value + Hidden);
    }

    [GeneratedRegex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----.*?(-----END [A-Z ]*PRIVATE KEY-----|$)", RegexOptions.Singleline)]
    private static partial Regex PrivateKeyBlock();

    [GeneratedRegex(@"\b" + LicenseKey.Prefix + @"(-?[0-9A-Za-z]{8}){4,}", RegexOptions.IgnoreCase)]
    private static partial Regex LicenceKey();

    [GeneratedRegex(@"([a-z][a-z0-9+.-]*://[^/\s:@]+):[^@\s/]+@", RegexOptions.IgnoreCase)]
    private static partial Regex UrlCredentials();

    [GeneratedRegex(@"((?:password|passwd|passphrase|pwd|secret|token|RESTIC_PASSWORD)\s*[=:]\s*|--password[= ]|(?<!\S)-p)(?:'[^']*'|""[^""]*""|\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex NamedSecret();
}

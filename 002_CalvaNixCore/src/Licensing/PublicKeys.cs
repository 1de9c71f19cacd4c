using System.Security.Cryptography;

namespace CalvaNix.Core.Licensing;

/// <summary>
/// The public keys a signed license is accepted from.
///
/// Two slots: losing one key then does not mean reissuing every licence. A blank
/// slot is skipped by <see cref="All"/>, so an empty secondary grants nothing.
/// </summary>
public static class PublicKeys
{
    /// <summary>
    /// The primary signing key, as a Base64 DER SubjectPublicKeyInfo.
    /// </summary>
    public const string Primary =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWF2JHjWmuGx9WX95CWAV1R/" +
        "nX2tKsW67hgV+bjKgvEQFABCHe8iQ60F3ZA++7sUuasB7AJ5rPtMoLDcu" +
        "LXrBpg==";

    /// <summary>
    /// The secondary key, not yet set.
    /// </summary>
    public const string Secondary = "";

    /// <summary>
    /// Every non-empty key, which is the set <see cref="LicenseVerifier.Production"/>
    /// verifies against.
    /// </summary>
    public static IReadOnlyList<byte[]> All { get; } = new[]
        {
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWF2JHjWmuGx9WX95CWAV1R/nX2tKsW67hgV+bjKgvEQFABCHe8iQ60F3ZA++7sUuasB7AJ5rPtMoLDcuLXrBpg==",
            Secondary,
        }
        .Where(k => !string.IsNullOrWhiteSpace(k))
        .Select(Convert.FromBase64String)
        .ToList();
}

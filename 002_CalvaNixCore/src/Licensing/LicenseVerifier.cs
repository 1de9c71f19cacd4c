using System.Security.Cryptography;

namespace CalvaNix.Core.Licensing;

/// <summary>
/// The running copy's half of the scheme: check a key offline.
/// </summary>
public sealed class LicenseVerifier
{
    /// <summary>
    /// ECDSA signatures are made and checked over SHA-256, in IEEE P1363 form
    /// (64 bytes, r‖s). An ASN.1 signature is refused.
    /// </summary>
    private static readonly HashAlgorithmName Hash = HashAlgorithmName.SHA256;

    /// <summary>
    /// The gate this build ships with, built from <see cref="PublicKeys.All"/>.
    /// </summary>
    public static LicenseVerifier Production { get; } = new(PublicKeys.All);

    private readonly IReadOnlyList<byte[]> _publicKeys;

    /// <param name="subjectPublicKeyInfos">
    /// The DER <c>SubjectPublicKeyInfo</c> of every key that may sign a licence.
    /// </param>
    public LicenseVerifier(IEnumerable<byte[]> subjectPublicKeyInfos)
    {
        // Copied once, so the key set is fixed when the verifier is built.
        _publicKeys = subjectPublicKeyInfos.ToList();
    }

    /// <summary>How many keys the gate will accept.</summary>
    public int KeyCount => _publicKeys.Count;

    /// <summary>
    /// Decide whether a key is genuine, and if so what it grants. A key is genuine when
    /// any of the public keys verifies its signature.
    /// </summary>
    public LicenseCheck Check(string keyText)
    {
        // Refusals from parsing return before any signature work.
        KeyParts? parts = LicenseKey.Parse(keyText, out KeyProblem problem);
        if (parts is null)
        {
            return LicenseCheck.Refused(problem);
        }

        // Keys are tried in order and the first that verifies wins. With no keys, every key is
        // refused as SignatureRefused.
        foreach (byte[] spki in _publicKeys)
        {
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out _);

            // Only the fixed 64-byte r‖s form is accepted.
            if (key.VerifyData(parts.Payload, parts.Signature, Hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return new LicenseCheck(LicenseKey.FromPayload(parts.Payload), KeyProblem.None);
            }
        }

        return LicenseCheck.Refused(KeyProblem.SignatureRefused);
    }

    /// <summary>
    /// Sign a license: the inverse of what <see cref="Check"/> verifies. Makes the one
    /// signature form <see cref="Check"/> accepts, P1363.
    ///
    /// The <paramref name="privateKey"/> is caller-owned: never stored, never disposed
    /// here.
    /// </summary>
    public static string Sign(License license, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);

        byte[] payload = LicenseKey.Payload(license);
        // A P-256 key yields the 64 bytes Format requires; a key on another curve makes Format
        // throw.
        byte[] signature = privateKey.SignData(payload, Hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return LicenseKey.Format(payload, signature);
    }

    /// <summary>
    /// Mint a fresh P-256 signing key.
    /// </summary>
    public static ECDsa CreateKeyPair() =>
        ECDsa.Create(ECCurve.NamedCurves.nistP256);
}

namespace CalvaNix.Core.Licensing;

/// <summary>
/// What a genuine key grants: the fields <see cref="LicenseKey"/> carries in its signed payload.
/// </summary>
public sealed record License(
    uint Serial,
    LicenseTier Tier,
    LicenseKind Kind,
    int? SiteLimit,
    int MachineLimit,
    DateOnly IssuedOn,
    DateOnly UpdatesUntil,
    DateOnly? ValidUntil)
{
    /// <summary>The tier's name as the settings file and the About box show it.</summary>
    public string TierName => Tier.ToString();
}

/// <summary>A typed key split into its signed payload and its signature, not yet verified.</summary>
public sealed record KeyParts(byte[] Payload, byte[] Signature);

namespace CalvaNix.Core.Licensing;

/// <summary>What kind of key it is: a standard one, or a founder, beta or developer key.</summary>
public enum LicenseKind
{
    /// <summary>
    /// Stored as one payload byte, so these numbers are fixed in every issued key.
    /// </summary>
    Standard = 0,
    Founder = 1,
    Beta = 2,
    Developer = 3,
}

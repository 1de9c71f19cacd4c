namespace CalvaNix.Core.Licensing;

/// <summary>
/// The tier a license unlocks. Only Free and Pro ship in v1; Agency is reserved (design §11):
/// the key format and checks carry it, no UI or features until Agency is real. The single gating
/// axis is the number of accounts (design §11.1).
/// </summary>
public enum LicenseTier
{
    /// <summary>
    /// Values are explicit and carried by the key format, so renumbering would change what an
    /// existing key unlocks.
    /// </summary>
    Free = 0,
    Pro = 1,
    Agency = 2,
}

namespace CalvaNix.Core.Licensing;

/// <summary>
/// Why a key was refused. The enum says what kind of refusal it is, not what to say
/// about it.
/// </summary>
public enum KeyProblem
{
    /// <summary>Not a problem: the key is genuine.</summary>
    None = 0,

    /// <summary>Nothing typed, or something that was never intended to be a key at all.</summary>
    NotAKey = 1,

    /// <summary>
    /// A key with a typing slip: a character missing or added, or bytes that do not
    /// decode to a key.
    /// </summary>
    TypedWrong = 2,

    /// <summary>
    /// The key does not verify against any public key inside the program.
    /// </summary>
    SignatureRefused = 3,

    /// <summary>
    /// A key in a format version this copy was not built to read — upgrade, rather
    /// than re-take the key.
    /// </summary>
    NewerFormat = 4,
}

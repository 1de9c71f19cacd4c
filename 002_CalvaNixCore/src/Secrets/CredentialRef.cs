namespace CalvaNix.Core.Secrets;

/// <summary>
/// Names a stored secret: which profile it belongs to and what it is for.
/// Profiles reference credentials by this pair, never by raw key.
/// </summary>
public readonly record struct CredentialRef(Guid ProfileId, CredentialPurpose Purpose)
{
    /// <summary>The machine-wide sign-in password, shared by every connection.</summary>
    public static CredentialRef License { get; } = new(Guid.Empty, CredentialPurpose.License);

    /// <summary>The machine-wide repository passphrase.</summary>
    public static CredentialRef Repository { get; } = new(Guid.Empty, CredentialPurpose.RepositoryPassphrase);

    /// <summary>
    /// The N format gives 32 hex digits without hyphens; the purpose is the enum name, so renaming
    /// an enum member changes the key and orphans the stored secret.
    /// </summary>
    public string Key => $"{ProfileId:N}:{Purpose}";
}

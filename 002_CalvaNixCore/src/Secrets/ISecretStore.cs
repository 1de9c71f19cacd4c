namespace CalvaNix.Core.Secrets;

/// <summary>What a stored credential is, used to compose its storage reference.</summary>
public enum CredentialPurpose { Password, KeyPassphrase, RepositoryPassphrase, License }

/// <summary>
/// OS secret store seam (design §13.2). Holds the plaintext secret under a stable storage key; the
/// key path embeds a Guid so a rename changes the label but never orphans the credential.
/// </summary>
public interface ISecretStore
{
    /// <summary>Stores (or replaces) the secret for a reference. The secret is never logged or persisted.</summary>
    void Set(CredentialRef reference, string secret);

    /// <summary>Returns the stored secret, or null when absent or unreadable (access denied).</summary>
    string? Get(CredentialRef reference);

    /// <summary>Removes the secret. Returns true when something was removed.</summary>
    bool Remove(CredentialRef reference);

    /// <summary>Whether a secret is stored for the reference.</summary>
    bool Contains(CredentialRef reference);
}

using CalvaNix.Core.Secrets;

namespace CalvaNix.Storage.Repo;

/// <summary>
/// The repository passphrase, kept in the machine's secret store so the nightly run can open the
/// repository with nobody there to type it. It is the one secret the user has to keep themselves.
/// </summary>
public sealed class PassphraseStore
{
    /// <summary>Short enough to copy by hand from the recovery sheet, long enough not to be guessed.</summary>
    public const int MinimumLength = 12;

    private readonly ISecretStore _secrets;

    public PassphraseStore(ISecretStore secrets) => _secrets = secrets;

    public bool IsSet => _secrets.Contains(CredentialRef.Repository);

    /// <summary>The stored passphrase, or null when this PC does not have it.</summary>
    public string? Get() => _secrets.Get(CredentialRef.Repository);

    /// <summary>The stored passphrase; a missing one is an error the user can act on, not a restic failure.</summary>
    /// <exception cref="PassphraseMissingException"/>
    public string Require() => Get() ?? throw new PassphraseMissingException();

    public void Set(string passphrase) => _secrets.Set(CredentialRef.Repository, passphrase);

    /// <summary>What is wrong with a new passphrase and its confirmation, or null when nothing is.</summary>
    public static string? Validate(string passphrase, string confirmation)
    {
        if (passphrase.Length < MinimumLength)
        {
            return $"Use at least {MinimumLength} characters.";
        }
        return string.Equals(passphrase, confirmation, StringComparison.Ordinal)
            ? null
            : "The two entries differ.";
    }
}

/// <summary>
/// The repository passphrase is not on this PC. Not a <see cref="Restic.ResticException"/>: restic
/// never ran, and the remedy is to type the key, not to look at the repository.
/// </summary>
public sealed class PassphraseMissingException()
    : Exception("The repository passphrase is not stored on this PC. Enter it under Backups, Set up backups.");

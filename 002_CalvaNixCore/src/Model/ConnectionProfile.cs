/*
 * Holds one saved connection as an immutable record that is serialized to JSON. The endpoint text,
 * SSH flag and credential references are computed on each read and skipped by the serializer.
 * Secrets are reached through references built from Id and a purpose.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using CalvaNix.Core.Secrets;

namespace CalvaNix.Core.Model;

/// <summary>A live destination. Persisted as JSON; passwords/passphrases are referenced, never stored.</summary>
public sealed record ConnectionProfile
{
  public Guid Id { get; init; } = Guid.NewGuid();
  public required string Name { get; init; }
  public ConnectionKind Kind { get; init; }
  public required string Host { get; init; }
  /// <summary>
  /// Stays 22 whatever Kind is set to. Callers that need the per-kind value use DefaultPort, so an
  /// FTPS profile must set Port itself.
  /// </summary>
  public int Port { get; init; } = 22;
  public required string Username { get; init; }
  public AuthMethod Auth { get; init; }
  public string? PrivateKeyPath { get; init; }
  public FtpsMode FtpsMode { get; init; } = FtpsMode.Explicit;
  public string? InitialRemotePath { get; init; }
  public string? InitialLocalPath { get; init; }
  public string? SshConfigAlias { get; init; }
  public IReadOnlyList<RemoteShortcut> Shortcuts { get; init; } = [];
  public CapabilitySet? Capabilities { get; init; }
  public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

  /// <summary>When the server last refused the login; null if it has not.</summary>
  public DateTimeOffset? LoginRefusedAt { get; init; }

  [JsonIgnore] public string Endpoint => $"{Username}@{Host}:{Port}";
  [JsonIgnore] public bool UsesSsh => Kind == ConnectionKind.Sftp;

  [JsonIgnore] public CredentialRef PasswordRef => new(Id, CredentialPurpose.Password);
  [JsonIgnore] public CredentialRef KeyPassphraseRef => new(Id, CredentialPurpose.KeyPassphrase);

  /// <summary>
  /// SFTP maps to 22 and implicit FTPS to 990. Every other kind, explicit FTPS included, falls
  /// through to 21.
  /// </summary>
  public static int DefaultPort(ConnectionKind kind, FtpsMode ftpsMode = FtpsMode.Explicit) => kind switch
  {
    ConnectionKind.Sftp => 22,
    ConnectionKind.Ftps when ftpsMode == FtpsMode.Implicit => 990,
    _ => 21
  };
}

namespace CalvaNix.Core.Model;

/// <summary>A database to dump on the server as part of a backup.</summary>
public sealed record DatabaseSource
{
  public Guid Id { get; init; } = Guid.NewGuid();
  public required string Label { get; init; }
  public DatabaseEngine Engine { get; init; }

  /// <summary>How the database is reached.</summary>
  public DatabaseAccessKind Access { get; init; }

  /// <summary>Engine-specific and optional configuration path.</summary>
  public string? ConfigPath { get; init; }

  /// <summary>Name of the database to dump.</summary>
  public string? DatabaseName { get; init; }

  /// <summary>SQLite database files.</summary>
  public IReadOnlyList<string> SqlitePaths { get; init; } = [];

  /// <summary>
  /// New sources start enabled, so a dump is attempted unless turned off.
  /// </summary>
  public bool Enabled { get; init; } = true;

  /// <summary>What the last dump produced.</summary>
  public DumpRung LastRung { get; init; } = DumpRung.None;
  /// <summary>
  /// Null means no table count has been recorded, which is distinct from zero tables.
  /// </summary>
  public int? LastTableCount { get; init; }
}

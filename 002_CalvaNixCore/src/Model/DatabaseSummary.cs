namespace CalvaNix.Core.Model;

/// <summary>
/// One database found on a MariaDB or PostgreSQL server: its name and, when the browse
/// could read them, the number of tables and the size in MB.
/// </summary>
public sealed record DatabaseSummary(string Name, int? TableCount, double? SizeMb);

using System.Collections.Generic;

namespace CalvaNix.Engine.Dump;

/// <summary>
/// Per-run counters populated by MySQL/MariaDB dump orchestration.
/// Expected object count is <see cref="Tables"/> + <see cref="Views"/>.
/// </summary>
public sealed record MySqlDumpSummary(
    int Tables,
    int Views,
    int Routines,
    int Triggers,
    long Rows,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Routines and triggers are not counted; int addition can overflow only if the two counts
    /// together exceed int.MaxValue.
    /// </summary>
    public int ExpectedCount => Tables + Views;
}

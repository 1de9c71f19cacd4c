using CalvaNix.Core.Model;

namespace CalvaNix.Scanner.Check;

/// <summary>
/// One scan of a run's web roots, as saved beside the run (exposed-files.json) for the tray and the review window.
/// </summary>
/// <param name="At">When the scan finished.</param>
/// <param name="PlanName">The plan whose staging was scanned.</param>
/// <param name="Files">Every leftover found, reachable or not.</param>
/// <param name="Notes">Web roots that were not scanned or not checked over HTTP, and why.</param>
public sealed record ExposedScanReport(
    DateTimeOffset At, string PlanName, IReadOnlyList<ExposedFile> Files, IReadOnlyList<string> Notes)
{
    public int Found => Files.Count;

    public int Reachable => Files.Count(f => f.IsReachable);

    /// <summary>The sites that have at least one leftover, in the order they were scanned.</summary>
    public IReadOnlyList<string> Sites => Files.Select(f => f.SiteName).Distinct().ToList();
}

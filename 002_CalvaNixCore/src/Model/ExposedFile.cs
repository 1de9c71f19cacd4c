namespace CalvaNix.Core.Model;

/// <summary>One enumerated file and what the live fetch said about it.</summary>
public sealed record ExposedFile(
  Guid SiteId,
  string SiteName,
  string RelativePath,
  long Size,
  string Pattern,
  string? Url,
  ExposedVerdict Verdict,
  int? HttpStatus = null,
  string? ContentType = null,
  long? BytesServed = null,
  string? Detail = null)
{
  /// <summary>
  /// Only the Reachable verdict counts; every other verdict reads as not reachable.
  /// </summary>
  public bool IsReachable => Verdict == ExposedVerdict.Reachable;
}

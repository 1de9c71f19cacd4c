namespace CalvaNix.Core.Update;

/// <summary>The newest build the update feed offers: its version, download page and digest.</summary>
public sealed record UpdateInfo(Version Version, string Url, string? Sha256, DateTimeOffset? Published)
{
    /// <summary>The version as the notice shows and the settings remember it, e.g. "1.2.0".</summary>
    public string VersionText => Version.ToString(3);
}

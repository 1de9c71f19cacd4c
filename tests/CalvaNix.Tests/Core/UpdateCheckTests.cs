using CalvaNix.Core.Update;

namespace CalvaNix.Tests.Core;

public class UpdateCheckTests
{
    private const string Digest = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public void FeedParses()
    {
        var info = UpdateCheck.Parse($$"""
            { "version": "1.2.0.7", "url": "https://updates.example/download/", "sha256": " {{Digest.ToUpperInvariant()}}",
              "published": "2027-05-01T10:00", "notes": "ignored" }
            """);
        Assert.Equal(new UpdateInfo(new Version(1, 2, 0), "https://updates.example/download/", Digest,
            new DateTimeOffset(2027, 5, 1, 10, 0, 0, TimeSpan.Zero)), info);
        Assert.Equal("1.2.0", info!.VersionText);
    }

    [Theory]
    [InlineData("""{ "version": "1.2.0", "url": "https://elsewhere.example/updates.example/" }""")]
    [InlineData("""{ "version": "1.2.0", "url": "https://updates.example.evil/" }""")]
    [InlineData("""{ "version": "5", "url": "https://updates.example/" }""")]
    [InlineData("""{ "version": "one", "url": "https://updates.example/" }""")]
    [InlineData("""{ "url": "https://updates.example/" }""")]
    [InlineData("""{ "version": "1.2.0" """)]
    [InlineData("null")]
    public void FeedOutsideTheAllowedShapeReadsAsNoNotice(string json) => Assert.Null(UpdateCheck.Parse(json));

    [Theory]
    [InlineData("abc")]
    [InlineData(Digest + "0")]
    [InlineData("zz23456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef")]
    public void BadDigestIsNeverOffered(string sha256)
    {
        var info = UpdateCheck.Parse($$"""{ "version": "1.2.0", "url": "https://updates.example/", "sha256": "{{sha256}}" }""");
        Assert.Null(info?.Sha256);
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData(23.9, false)]
    [InlineData(24.0, true)]
    public void IsDueAfterADay(double? hoursAgo, bool due)
    {
        var now = DateTimeOffset.Now;
        Assert.Equal(due, UpdateCheck.IsDue(hoursAgo is { } h ? now.AddHours(-h) : null, now));
    }
}

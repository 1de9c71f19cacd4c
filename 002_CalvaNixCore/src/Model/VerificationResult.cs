using System.Text.Json.Serialization;

namespace CalvaNix.Core.Model;

/// <summary>
/// The outcome of verifying one backup item after it is written.
/// </summary>
/// <param name="Status">The verification verdict.</param>
/// <param name="Summary">A one-line human summary.</param>
/// <param name="Expected">For size checks: the expected byte count.</param>
/// <param name="Actual">For size checks: the byte count actually found.</param>
public sealed record VerificationResult(
    VerificationStatus Status,
    string Summary,
    long? Expected = null,
    long? Actual = null)
{
    /// <summary>True for <see cref="VerificationStatus.Ok"/> and vacuous statuses.</summary>
    [JsonIgnore]
    public bool Passed =>
        Status is VerificationStatus.Ok
        or VerificationStatus.NothingToVerify;
}

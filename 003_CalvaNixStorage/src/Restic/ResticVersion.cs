using System.Text.Json.Serialization;

namespace CalvaNix.Storage.Restic;

/// <summary>Restic's version and platform.</summary>
public sealed record ResticVersion(
	string Version,
	string Platform);

/// <summary>What `restic cat config` writes.</summary>
public sealed record ResticConfig(
	[property: JsonPropertyName("version")] int Version,
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("chunker_polynomial")] string ChunkerPolynomial);

using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalvaNix.Storage.Restic;

/// <summary>
/// Shared deserialisation for restic's JSON output.
///
/// Restic writes its structured output mostly as one JSON document per line. Parsing goes through here so the
/// snake_case names and the fields that arrive as strings are handled in one place.
/// </summary>
public static class ResticJson
{
	/// <summary>
	/// Web defaults plus case-insensitive names let records without explicit property names still
	/// bind to restic's fields.
	/// </summary>
	public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
	{
		PropertyNameCaseInsensitive = true,

		// Numeric fields are accepted both as plain numbers and as quoted strings.
		NumberHandling = JsonNumberHandling.AllowReadingFromString,
	};

	public static T? Parse<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

	/// <summary>
	/// Splits restic's one-document-per-line output. Non-JSON lines are skipped rather than thrown on, because
	/// restic can interleave human-readable text with the structured output, and a strict parser would abort
	/// part way through.
	/// </summary>
	public static IEnumerable<JsonDocument> Lines(string output)
	{
		foreach (var raw in output.Split('\n'))
		{
			var trimmed = raw.Trim();
			// Lines not starting with a brace are dropped before parsing, so progress text never
			// reaches the parser's exception path.
			if (trimmed.Length == 0 || trimmed[0] != '{')
				continue;

			JsonDocument document;
			try
			{
				document = JsonDocument.Parse(trimmed);
			}
			catch (JsonException)
			{
				continue;
			}

			// Each yielded document is pooled and disposable; callers own it and must dispose it.
			// Enumeration is lazy, so parsing happens as the caller iterates.
			yield return document;
		}
	}

	/// <summary>
	/// The type of a restic message, read from <c>message_type</c> or, failing that, from <c>struct_type</c>.
	/// Returns null when neither property is there.
	/// </summary>
	public static string? MessageType(JsonElement element)
	{
		// message_type wins when both are present; a non-string value in either property makes
		// GetString throw.
		return element.TryGetProperty("message_type", out var current)
			? current.GetString()
			: element.TryGetProperty("struct_type", out var older)
				? older.GetString()
				: null;
	}
}

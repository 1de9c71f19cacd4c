using System.Text.Json.Nodes;

namespace CalvaNix.Core.Settings;

/// <summary>
/// Schema migration for the persisted documents. Every persisted file carries a
/// <see cref="VersionProperty"/> integer; on load the raw document is walked from its stored
/// version up to <see cref="Current"/>, one step per version, and only then deserialized into the
/// current model. A document without the property reads as version 0. A document written by a
/// newer build is left untouched.
///
/// Add a step in the same change that bumps <see cref="Current"/>.
/// </summary>
public static class Migrations
{
    /// <summary>The document-version property.</summary>
    public const string VersionProperty = "SchemaVersion";

    /// <summary>The version this build writes.</summary>
    public const int Current = 1;

    /// <summary>The version a document carries, or 0 when it carries none.</summary>
    public static int VersionOf(JsonNode? document) =>
        document is JsonObject obj
        && obj.TryGetPropertyValue(VersionProperty, out var node)
        && node is JsonValue value
        && value.TryGetValue<int>(out var version)
            ? version
            : 0;

    /// <summary>Migrates a raw document to <see cref="Current"/> and reports what moved.</summary>
    public static Result Upgrade(JsonNode? document)
    {
        // A missing, null or non-object document reports version 0 to 0, which Changed reads as
        // nothing to rewrite.
        if (document is not JsonObject obj)
            return new Result(0, 0, false);

        var from = VersionOf(obj);
        // A newer document is returned as it stands with From equal to To, so Changed stays false
        // and this build never downgrades or restamps it.
        if (from > Current)
            return new Result(from, from, true);

        // Steps run in order from the stored version, each taking the document from step to step
        // plus one; a version-0 file runs only case 0.
        for (var step = from; step < Current; step++)
            Step(obj, step);

        // The stamp is written even when no step changed content, so a version-0 file gains
        // SchemaVersion 1 and Changed reports true.
        obj[VersionProperty] = Current;
        return new Result(from, Current, false);
    }

    /// <remarks>
    /// Add a <c>case N</c> when the version moves past <c>N</c>. A version 0 document, written before
    /// versioning, needs no change beyond the stamp.
    /// </remarks>
    private static void Step(JsonObject document, int version)
    {
        _ = document;
        switch (version)
        {
            case 0:
                break;
            default:
                // Reaching here means Current was raised without a matching case; throwing keeps a
                // half-migrated document from being stamped as current.
                throw new InvalidOperationException($"No migration from schema version {version}.");
        }
    }

    /// <summary>What <see cref="Upgrade"/> did to one document.</summary>
    /// <param name="From">The stored version it started at.</param>
    /// <param name="To">The version it now carries (never above <see cref="Current"/>).</param>
    /// <param name="NewerThanApp">Written by a newer build than this one — left untouched.</param>
    public sealed record Result(int From, int To, bool NewerThanApp)
    {
        /// <summary>Whether anything persisted should be rewritten to disk.</summary>
        public bool Changed => From != To;
    }
}

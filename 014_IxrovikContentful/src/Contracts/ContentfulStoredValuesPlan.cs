using Ixrovik.Content.Contracts;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Contracts;

// The plan for writing an entry's stored values: either a refusal, or the
// fields object to write with the names of the touched fields, an optional
// callback run once written, and any warnings.
internal sealed class ContentfulStoredValuesPlan
{
    /// <summary>
    /// Exactly one of Refusal and Fields is set by the factories below; callers test Refusal first.
    /// </summary>
    private ContentfulStoredValuesPlan(
        MutationOutcome.Rejected? refusal,
        JsonObject? fields,
        IReadOnlyList<string> touched,
        Action<JsonObject>? written,
        IReadOnlyList<string>? warnings)
    {
        Refusal = refusal;
        Fields = fields;
        Touched = touched;
        Written = written;
        // Missing warnings become an empty list, so Warnings is never null.
        Warnings = warnings ?? Array.Empty<string>();
    }

    internal MutationOutcome.Rejected? Refusal { get; }
    internal JsonObject? Fields { get; }
    internal IReadOnlyList<string> Touched { get; }
    internal Action<JsonObject>? Written { get; }
    internal IReadOnlyList<string> Warnings { get; }

    /// <summary>
    /// A refusal carries no fields and an empty touched list.
    /// </summary>
    internal static ContentfulStoredValuesPlan Refuse(MutationOutcome.Rejected refusal) =>
        new(refusal ?? throw new ArgumentNullException(nameof(refusal)), null, Array.Empty<string>(), null, null);

    /// <summary>
    /// Fields and touched are required; the written callback and warnings may be left out.
    /// </summary>
    internal static ContentfulStoredValuesPlan Write(
        JsonObject fields,
        IReadOnlyList<string> touched,
        Action<JsonObject>? written = null,
        IReadOnlyList<string>? warnings = null) =>
        new(null, fields ?? throw new ArgumentNullException(nameof(fields)), touched ?? throw new ArgumentNullException(nameof(touched)), written, warnings);
}

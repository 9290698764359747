using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Requests;

namespace Ixrovik.Magnolia.Writes;

/// <summary>
/// `Magnolia` part-log payload.  One payload describes one *part*: a piece placed into, or removed from, a holder field.  It
/// names the workspace, the holder, the node and locale, and the before/after spellings of every property changed, in order.
/// </summary>
/// <remarks>
/// `Version` is 1; <see cref="TryRead"/> accepts no other version.  Optional arguments are left out of the JSON rather than
/// written as `null`.
/// </remarks>
internal sealed record MagnoliaPartPayload(
    int Version,
    string Kind,
    string Workspace,
    string Holder,
    string Name,
    string Node,
    string Locale,
    IReadOnlyList<MagnoliaPropertyChange> Changes,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Export = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Position = null
)
{
    /// <summary>The version this adapter's build reads and writes.</summary>
    public const int CurrentVersion = 1;

    /// <summary>A `make`: the part was placed.</summary>
    public const string MadeKind = "magnolia-part-made";

    /// <summary>An `unmake`: the part was removed.</summary>
    public const string UnmadeKind = "magnolia-part-unmade";

    /// <summary>A `make` of the part.</summary>
    public bool Made => Kind == MadeKind;

    /// <summary>The holder's address (`<c>Workspace</c>` + `<c>Holder</c>`'s uuid).</summary>
    public NodeAddress HolderAddress => NodeAddress.Of(Workspace, Guid.ParseExact(Holder, "D"));

    /// <summary>The node's address (`<c>Workspace</c>` + `<c>Node</c>`'s uuid), or `null` when no node is named.</summary>
    public NodeAddress? NodeAddress => Node is null ? null : NodeAddress.Of(Workspace, Guid.ParseExact(Node, "D"));

    /// <summary>This payload, as the log's JSON string.</summary>
    public string Format() => JsonSerializer.Serialize(this, ConnectorClient.Json);

    /// <summary>
    /// Reads a payload back out, or <c>null</c> when the text is empty, is not valid JSON, has another `Version` or an unknown
    /// `Kind`, or holds a holder or node uuid of the wrong shape.  A missing node is accepted only for an `unmake`.
    /// </summary>
    public static MagnoliaPartPayload? TryRead(string text)
    {
        // Blank or whitespace-only text is treated like unreadable text, so callers get null
        // rather than an exception.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Only malformed JSON is caught. Any other exception from deserialization still reaches
        // the caller.
        try
        {
            var payload = JsonSerializer.Deserialize<MagnoliaPartPayload>(text, ConnectorClient.Json);
            // Deserialization does not enforce the record's non-nullable strings or list, so each
            // field a later member relies on is checked here. A null Holder fails the uuid parse,
            // and a null Changes is rejected outright.
            return payload is not null
                && payload.Version == CurrentVersion
                && payload.Changes is not null
                && payload.Kind is MadeKind or UnmadeKind
                && Guid.TryParseExact(payload.Holder, "D", out _)
                && (payload.Node is null ? payload.Kind == UnmadeKind : Guid.TryParseExact(payload.Node, "D", out _))
                    ? payload
                    : null;
        }
        catch (JsonException)
        {
            // Invalid JSON reads the same as a wrong version or kind: the record is simply
            // unusable.
            return null;
        }
    }
}

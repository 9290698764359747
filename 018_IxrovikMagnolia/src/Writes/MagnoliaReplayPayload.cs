using System;
using System.Collections.Generic;
using System.Text.Json;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;

namespace Ixrovik.Magnolia.Writes;

/// <summary>
/// `Magnolia` save-log payload.  One payload describes one save of an item's fields: the item's node, the locale, and the
/// before/after spellings of every property the save changed, in order.  Its undo writes every before side back.
/// </summary>
/// <remarks>`Version` is 1; <see cref="TryRead"/> accepts no other version and no other `Kind`.</remarks>
internal sealed record MagnoliaReplayPayload(
    int Version,
    string Kind,
    NodeAddress Node,
    string Locale,
    IReadOnlyList<MagnoliaPropertyChange> Changes
)
{
    /// <summary>The version this adapter's build reads and writes.</summary>
    public const int CurrentVersion = 1;

    /// <summary>A save of an item's fields.</summary>
    public const string SavedKind = "magnolia-fields-saved";

    /// <summary>The payload of a save of <paramref name="changes"/> to <paramref name="node"/> in <paramref name="locale"/>.</summary>
    public static MagnoliaReplayPayload Of(NodeAddress node, string locale, IReadOnlyList<MagnoliaPropertyChange> changes) =>
        new(CurrentVersion, SavedKind, node ?? throw new ArgumentNullException(nameof(node)), locale,
            changes ?? throw new ArgumentNullException(nameof(changes)));

    /// <summary>This payload, as the log's JSON string.</summary>
    public string Format() => JsonSerializer.Serialize(this, ConnectorClient.Json);

    /// <summary>
    /// Reads a payload back out, or <c>null</c> when the text is empty, is not valid JSON, has another `Version` or `Kind`,
    /// or names no node of a well-formed identity or no changes.
    /// </summary>
    public static MagnoliaReplayPayload? TryRead(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        try
        {
            var payload = JsonSerializer.Deserialize<MagnoliaReplayPayload>(text, ConnectorClient.Json);
            // Deserialization does not enforce the record's non-nullable members, so each one a
            // replay relies on is checked here.
            return payload is not null
                && payload.Version == CurrentVersion
                && payload.Kind == SavedKind
                && payload.Node is { Workspace: not null, Uuid: not null }
                && Guid.TryParseExact(payload.Node.Uuid, "D", out _)
                && payload.Locale is not null
                && payload.Changes is not null
                    ? payload
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

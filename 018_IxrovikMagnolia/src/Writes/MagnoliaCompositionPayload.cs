using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Integrations.Kit.Connectors;

namespace Ixrovik.Magnolia.Writes;

/// <summary>
/// A composition undo entry, stored in the journal's opaque payload slot, with the Magnolia page it
/// replays against. A take records the ids it cloned (undone by deleting the clones); a return
/// records what it removed (undone by restoring each under its original id, parent and slot); a
/// move back records where the return was moved and what it was parked as (undone by deleting the
/// clone and moving it back). The workspace and page are stored so undo re-derives neither from the
/// selection nor from the fragment.
///
/// The record stays byte-for-byte the Ixrovik-side payload the touch writes — the camelCase
/// <c>version</c> / <c>kind</c> / <c>workspace</c> / <c>page</c> / <c>undo</c> / <c>take</c> /
/// <c>return</c> fields are unchanged, so an entry written by this connector is the entry the
/// desktop touch wrote.
/// </summary>
internal sealed record MagnoliaCompositionPayload(
    int Version,
    string Kind,
    string Workspace,
    string Page,
    string Undo,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Take,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<MagnoliaCompositionPayload.Returned>? Return,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] MagnoliaCompositionPayload.MovedBack? Move)
{
    /// <summary>
    /// TryRead accepts only this version, so raising it makes every entry written under the old
    /// number unreadable.
    /// </summary>
    public const int CurrentVersion = 1;
    public const string CompositionKind = "magnolia-composition";

    /// <summary>The same undoable change a composition is, recorded after the Parts bridge copied the
    /// clone surface into the desk's JCI tree — the Desk undoes it by vacating that tree, not by
    /// touching the page.</summary>
    public const string PartsKind = "magnolia-parts";

    public const string TakeUndo = "take";
    public const string ReturnUndo = "return";
    public const string MoveUndo = "move";

    /// <summary>
    /// Take and Move stay null here, and null fields are left out of the JSON, so each factory
    /// writes only the body for its own undo kind.
    /// </summary>
    public static MagnoliaCompositionPayload Taking(string workspace, string page, IReadOnlyList<string> components) =>
        new(CurrentVersion, CompositionKind, workspace, page, TakeUndo, components, null, null);

    public static MagnoliaCompositionPayload Returning(string workspace, string page, IReadOnlyList<Returned> removed) =>
        new(CurrentVersion, CompositionKind, workspace, page, ReturnUndo, null, removed, null);

    public static MagnoliaCompositionPayload MovingBack(string workspace, string page, MovedBack back) =>
        new(CurrentVersion, CompositionKind, workspace, page, MoveUndo, null, null, back);

    /// <summary>The Parts variant of the same record — the journal stores it as recorded, and the
    /// Desk's Parts bridge reads its kind to tell a Parts entry from a composition one.</summary>
    public static MagnoliaCompositionPayload Parts(MagnoliaCompositionPayload payload) =>
        payload with { Kind = PartsKind };

    /// <summary>
    /// IsParts is derived from Kind, so it is kept out of the JSON; the stored record keeps only
    /// the fields the touch writes.
    /// </summary>
    [JsonIgnore]
    public bool IsParts => Kind == PartsKind;

    /// <summary>The JSON the journal stores in its payload slot.</summary>
    public string Format() => JsonSerializer.Serialize(this, ConnectorClient.Json);

    /// <summary>
    /// Reads a payload back, or null when the text is not one the touch wrote — a different
    /// connector's, an older one's, or the journal's null on an entry that never had one.
    /// (<c>magnolia-parts</c> stamped records still read — their kind names the variant, the body
    /// is the same.)
    /// </summary>
    public static MagnoliaCompositionPayload? TryRead(string? text)
    {
        // Null, empty or whitespace text, as on an entry that never had a payload, reads as null
        // without reaching the deserializer.
        if (string.IsNullOrWhiteSpace(text)) return null;

        MagnoliaCompositionPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<MagnoliaCompositionPayload>(text, ConnectorClient.Json);
        }
        catch (JsonException)
        {
            return null;
        }

        // Entries from another connector, another version or another kind come back as null rather
        // than a half-read payload. The page must be a hyphenated Guid ("D" form), so a page
        // stored in any other form is rejected.
        if (payload is null || payload.Version != CurrentVersion || payload.Kind is not (CompositionKind or PartsKind) ||
            !Guid.TryParseExact(payload.Page, "D", out _)) return null;

        // Each undo kind needs its own body: a take or return with an empty or missing list, or a
        // move without its anchor, reads as null because there would be nothing to reverse.
        return payload.Undo switch
        {
            TakeUndo => payload.Take is { Count: > 0 } ? payload : null,
            ReturnUndo => payload.Return is { Count: > 0 } ? payload : null,
            MoveUndo => payload.Move is not null ? payload : null,
            _ => null,
        };
    }

    /// <summary>A returned component as it is removed: the fragment text goes back in
    /// <c>importNodes</c> under the same id, exactly where it sat.</summary>
    public sealed record Returned(
        string Uuid,
        string Parent,
        int Position,
        string Slot,
        string Template,
        string Data,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Entry = false);

    /// <summary>
    /// A move-back's restore anchor: where the returned component was moved and what it was parked
    /// as. The clone stays on the page — undone, it is deleted and the original is moved back.
    /// </summary>
    public sealed record MovedBack(string Uuid, string Slot, int Position);
}

namespace Ixrovik.Server.Canvas;

// One placed item, exactly as the studio posts it. What it IS travels too:
// its type and its name. All of it is optional: a peer that does not send
// them still resolves, just by name alone.
internal sealed record RenderedMarkerPlacement(
    string? Id, string? Slot, string? SlotName, string? Type, string? Name, int? Index);

// The calling shape. Every field is nullable on purpose: a missing value must
// be refused BY NAME, never defaulted into a guess.
internal sealed record RenderedMarkerRequest(
    string? Store,
    string? Locale,
    string? Vocabulary,
    IReadOnlyList<RenderedMarker>? Markers,
    // The studio page the request was made from (a URL PATH, like "/Demos"). Set
    // on the grab a page-level action makes: the page's renderings ARE the
    // contract for what it writes, so the bridge resolves them from THAT page
    // rather than from the item's own tree placement. Null on every OTHER grab -
    // a field answer is the same whichever page contains the item - and an
    // unrecognised path just resolves to nothing.
    string? Page = null);

// One answer: the item and field a marker resolved to, or the refusal that
// stopped it. The component and its placements travel alongside, each
// placement carrying its index. Nothing here names a presentation field.
internal sealed record RenderedMarkerAnswer(
    string? ItemId,
    string? FieldId,
    string? Language,
    int? Version,
    string? FieldKind,
    bool? RichText,
    string? Refusal,
    RenderedMarkerPlacement? Component = null,
    IReadOnlyList<RenderedMarkerPlacement>? Placements = null)
{
    /// <summary>
    /// Builds an answer that carries only the refusal: item, field, language, version, kind and
    /// rich-text flag are all null, and Component and Placements keep their null defaults. A caller
    /// can therefore tell a refusal from a resolution by Refusal being non-null, since no resolved
    /// answer made here fills it. An empty refusal string is still passed through unchanged.
    /// </summary>
    internal static RenderedMarkerAnswer Refused(string refusal) =>
        new(null, null, null, null, null, null, refusal);
}

/*
 * Translates Magnolia image fields to and from media. ShapeOf finds the field's type in the
 * catalog and the declared field in it, and reports one medium only for an image field with no
 * read-only reason. MediaOf, ValueFor and FormatRefusal all consult ShapeOf, then read stored text
 * through MagnoliaValueCodec.AssetOf. The issued identities map node addresses to Ixrovik ids in
 * both directions.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Media;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Magnolia.Codecs;

/// <summary>
/// Magnolia's field-to-media translation. An <c>image</c> field holds the jcr identity of one asset in
/// Magnolia's <c>dam</c> workspace; the canonical value spells it <c>jcr:{uuid}</c> and the field is
/// single-valued.
/// </summary>
internal sealed class MagnoliaMediaFieldCodec(MagnoliaTypeCatalog types, IssuedIdentities<NodeAddress> identities)
    : IMediaFieldCodecExtension
{
    public MediaFieldShape ShapeOf(MediaFieldFacts field)
    {
        ArgumentNullException.ThrowIfNull(field);
        var type = types.Find(field.TypeKey);
        if (type is null)
        {
            return MediaFieldShape.None;
        }

        // The field id is tried first; the name is used only when the id finds no field.
        var declared = type.Field(field.FieldId) ?? (field.Name is { } name ? type.Field(name) : null);
        return declared?.Kind == ContentFieldKind.Image
               && declared.ReadOnlyReason is null
            ? MediaFieldShape.Medium
            : MediaFieldShape.None;
    }

    public IReadOnlyList<MediaFieldMedium> MediaOf(MediaFieldFacts field, string? value)
    {
        ArgumentNullException.ThrowIfNull(field);
        // A field without a type key skips the shape check, so its value is still read for an
        // asset.
        if (field.TypeKey is not null && ShapeOf(field) is MediaFieldShape.None)
        {
            return [];
        }

        // The medium is named by its issued id when one is known, otherwise by its jcr:{uuid}
        // text.
        return MagnoliaValueCodec.AssetOf(value?.Trim()) is { } address
            ? [new MediaFieldMedium(identities.Known(address)?.ToString("D") ?? "jcr:" + address.Uuid, MediaFieldMediumKind.Image)]
            : [];
    }

    public string? ValueFor(MediaFieldFacts field, string? currentValue, Guid? medium, string? altText, string? renditionName)
    {
        ArgumentNullException.ThrowIfNull(field);
        if (ShapeOf(field) is not MediaFieldShape.Medium)
        {
            return null;
        }

        // With no medium chosen, the current asset is kept and spelled again; current text that
        // names no asset gives null.
        if (medium is null)
        {
            return MagnoliaValueCodec.AssetOf(currentValue?.Trim()) is { } remembered ? "jcr:" + remembered.Uuid : null;
        }

        // Only an id issued for a node of the dam workspace becomes a value; any other id gives
        // null.
        return identities.Known(medium.Value) is { Workspace: "dam" } address
            ? "jcr:" + address.Uuid
            : null;
    }

    public string? FormatRefusal(MediaFieldFacts field, string? value)
    {
        ArgumentNullException.ThrowIfNull(field);
        // Blank text is never refused, and neither is text in a field that is not a medium.
        return !string.IsNullOrWhiteSpace(value)
               && ShapeOf(field) is MediaFieldShape.Medium
               && MagnoliaValueCodec.AssetOf(value.Trim()) is null
            ? $"The Magnolia field '{field.Name ?? field.FieldId.ToString("D")}' holds an asset link (jcr:{{uuid}} of the Assets workspace); this text is none, so it is not stored."
            : null;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Ixrovik.Umbraco.Protocol;


namespace Ixrovik.Umbraco.Codecs
{
    /// <summary>
    /// Possible address identifying an Umbraco block area within a block (either list or value editor)
    /// </summary>
    /// <param name="OwnerKey">
    /// The block owning the area. If none, that indicates the root.
    /// </param>
    /// <param name="AreaKey">
    /// The key of the area, that the address is pointing to.
    /// </param>
    internal sealed record UmbracoBlockSlotAddress(Guid? OwnerKey, Guid? AreaKey)
    {
        /// <summary>
        /// The root element, indicating the root:block layout
        /// </summary>
        public static UmbracoBlockSlotAddress Root { get; } = new UmbracoBlockSlotAddress(null, null);

        /// <summary>
        /// Indicates whether this is root. That means the owner block of the area is the root.
        /// </summary>
        public bool IsRoot => !OwnerKey.HasValue;

        /// <summary>
        /// Keys are written in "D" form (hyphenated, no braces), which Guid.TryParse in From reads
        /// back. Root writes both keys as JSON null rather than omitting them.
        /// </summary>
        public JsonObject ToJson() =>
            new()
            {
                ["owner"] = OwnerKey?.ToString("D"),
                ["area"] = AreaKey?.ToString("D")
            };

        /// <summary>
        /// Creates a new instance of the <see cref="UmbracoBlockSlotAddress"/> class from a given <see cref="JsonNode"/>.
        /// </summary>
        /// <param name="node">
        /// A <see cref="JsonNode"/> object containing the address data.
        /// </param>
        /// <returns>
        /// If the given node is a proper address with string guids, a new instance of the address, else null.
        /// </returns>
        public static UmbracoBlockSlotAddress? From(JsonNode? node)
        {
            // A missing node, an array, or a bare value is not an address and gives null, so
            // callers can tell "no address" from Root.
            if (node is not JsonObject obj)
            {
                // Returning null here, not Root, keeps malformed input from silently placing a
                // block at the root layout.
                return null;
            }

            // Only a JSON string holding a parseable GUID is accepted; a number, object, or
            // malformed text leaves the owner null instead of throwing.
            var owner = obj["owner"] is JsonValue ownerValue
                        && ownerValue.TryGetValue(out string? ownerString)
                        && Guid.TryParse(ownerString, out var ownerGuid)
                            ? ownerGuid
                            : (Guid?)null;

            // Same rule as the owner: anything other than a GUID string becomes null, which then
            // fails the pairing check below unless the owner is also null.
            var area = obj["area"] is JsonValue areaValue
                       && areaValue.TryGetValue(out string? areaString)
                       && Guid.TryParse(areaString, out var areaGuid)
                            ? areaGuid
                            : (Guid?)null;

            // Partial addresses are rejected rather than filled in: an owner with no area, or an
            // area with no owner, would name no real slot. A missing or unparsable GUID counts as
            // absent, so {"owner":"<valid guid>","area":42} also yields null.
            if (owner.HasValue != area.HasValue)
            {
                // both must be null, or both must be not null.
                return null;
            }

            // Both keys absent maps to the shared Root instance, so {} and
            // {"owner":null,"area":null} both read back as Root, matching what ToJson writes for
            // Root.
            return owner.HasValue ? new UmbracoBlockSlotAddress(owner, area) : Root;
        }
    }

    /// <summary>
    /// A value of an umbraco block property, including alias, culture, segment, and value.
    /// </summary>
    /// <param name="Alias">
    /// The alias of the property value slot.
    /// </param>
    /// <param name="Culture">
    /// The culture where the block is exposed. Null for invariant
    /// </param>
    /// <param name="Segment">
    /// The segment where the block is exposed. Null for invariant
    /// </param>
    /// <param name="EditorAlias">
    /// The alias of the property editor, that will handle this.
    /// </param>
    /// <param name="Value">
    /// A JSON-Formatted representation of the properties value to save, will be passed to an umbraco property editor.
    /// </param>
    /// <param name="Other">
    /// Other, non standard elements, like templates.
    /// </param>
    public sealed record UmbracoBlockPropertyValue(
        string Alias,
        string? Culture,
        string? Segment,
        string EditorAlias,
        JsonNode? Value,
        JsonObject? Other
    );

    /// <summary>
    /// A content contained within a block.
    /// </summary>
    /// <param name="Key">
    /// The key of the block itself.
    /// </param>
    /// <param name="ContentTypeKey">
    /// The key of the element type it represents.
    /// </param>
    /// <param name="Values">
    /// Property values within the element.
    /// </param>
    /// <param name="Other">
    /// Other, non standard elements, such as the custom view path
    /// </param>
    public sealed record UmbracoBlockData(
        Guid Key,
        Guid ContentTypeKey,
        IReadOnlyList<UmbracoBlockPropertyValue> Values,
        JsonObject? Other
    );

    /// <summary>
    /// Indicates where this block is exposed.
    /// </summary>
    /// <param name="ContentKey">
    /// The element that this layout should be exposed in.
    /// </param>
    /// <param name="Culture">
    /// The culture where the block is exposed. Null for invariant
    /// </param>
    /// <param name="Segment">
    /// The segment where the block is exposed. Null for invariant
    /// </param>
    /// <param name="Other">
    /// Other, non standard elements, such as template identifier.
    /// </param>
    public sealed record UmbracoBlockExpose(
        Guid ContentKey,
        string? Culture,
        string? Segment,
        JsonObject? Other
    );

    /// <summary>
    /// An area containing umbraco blocks.
    /// </summary>
    /// <param name="Key">
    /// The key of this area.
    /// </param>
    /// <param name="Items">
    /// The content within this area.
    /// </param>
    /// <param name="Other">
    /// Other, non standard elements.
    /// </param>
    public sealed record UmbracoBlockArea(
        Guid Key,
        IReadOnlyList<UmbracoBlockLayoutItem> Items,
        JsonObject? Other
    );
}

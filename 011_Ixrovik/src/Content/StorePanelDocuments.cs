/*
 * Defines the JSON shapes that a store panel exchanges, with property names fixed in camelCase by
 * JsonProperty attributes. StorePanelCompositionDocument and StorePanelItemReference are the two
 * types built from domain objects, through their Of factories. The composition view is converted
 * slot by slot into nested Slot, SlotField, Offer and Placement objects, and every item reference
 * inside it goes through StorePanelItemReference.Of. The endpoint and layout answers are plain
 * property bags that their callers fill.
 */
namespace Ixrovik.Content;

using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Content.Contracts;

/// <summary>
/// Mirrors a composition view for one page and layer, listing each slot with the components it
/// offers and the components already placed in it.
/// </summary>
[PreserveNames]
public sealed class StorePanelCompositionDocument
{
    [JsonProperty("page")]
    public StorePanelItemReference Page { get; set; } = default!;

    [JsonProperty("revision")]
    public string? Revision { get; set; }

    [JsonProperty("readOnlyReason")]
    public string? ReadOnlyReason { get; set; }

    [JsonProperty("layer")]
    public string Layer { get; set; } = default!;

    [JsonProperty("slots")]
    public IReadOnlyList<Slot> Slots { get; set; } = default!;

    /// <summary>
    /// Builds the whole tree eagerly with ToList, so the document no longer depends on the view's
    /// sequences after this returns. A null slot field, origin or placement data source stays null
    /// rather than producing an empty object, and Revision is null when the view has no revision.
    /// The origins None, Own and OtherLocale are written as none, own and otherLocale, and any
    /// other enum value falls back to its ToString name.
    /// </summary>
    public static StorePanelCompositionDocument Of(CompositionView view) => new()
    {
        Page = StorePanelItemReference.Of(view.Reference),
        Revision = view.Revision?.Value,
        ReadOnlyReason = view.ReadOnlyReason,
        Layer = view.Layer,
        Slots = view.Slots.Select(slot => new Slot
        {
            Key = slot.Key,
            DisplayName = slot.DisplayName,
            OwnerInstanceKey = slot.OwnerInstanceKey,
            Field = slot.Field is null ? null : new SlotField
            {
                Item = StorePanelItemReference.Of(slot.Field.Item),
                FieldId = slot.Field.FieldId.ToString("D")
            },
            CanEdit = slot.CanEdit,
            PlacesComponents = slot.PlacesComponents,
            Capacity = slot.Capacity,
            IsShared = slot.IsShared,
            Origin = slot.Origin is null ? null : slot.Origin switch
            {
                FieldValueOrigin.None => "none",
                FieldValueOrigin.Own => "own",
                FieldValueOrigin.OtherLocale => "otherLocale",
                _ => slot.Origin.ToString()
            },
            OriginLocale = slot.OriginLocale,
            Offers = slot.Offers.Select(offer => new Offer
            {
                ComponentKey = offer.ComponentKey,
                DisplayName = offer.DisplayName,
                Group = offer.Group
            }).ToList(),
            Components = slot.Components.Select(placed => new Placement
            {
                InstanceKey = placed.InstanceKey,
                ComponentKey = placed.ComponentKey,
                TypeName = placed.TypeName,
                DisplayName = placed.DisplayName,
                DataSource = placed.DataSource is null
                    ? null : StorePanelItemReference.Of(placed.DataSource),
                SettingsRevision = placed.SettingsRevision
            }).ToList()
        }).ToList()
    };

    /// <summary>
    /// Capacity and IsShared are nullable, so a value missing in the view is carried through as
    /// null rather than as 0 or false.
    /// </summary>
    [PreserveNames]
    public sealed class Slot
    {
        [JsonProperty("key")]
        public string Key { get; set; } = default!;

        [JsonProperty("displayName")]
        public string DisplayName { get; set; } = default!;

        [JsonProperty("ownerInstanceKey")]
        public string? OwnerInstanceKey { get; set; }

        [JsonProperty("field")]
        public SlotField? Field { get; set; }

        [JsonProperty("canEdit")]
        public bool CanEdit { get; set; }

        [JsonProperty("placesComponents")]
        public bool PlacesComponents { get; set; }

        [JsonProperty("capacity")]
        public int? Capacity { get; set; }

        [JsonProperty("isShared")]
        public bool? IsShared { get; set; }

        [JsonProperty("origin")]
        public string? Origin { get; set; }

        [JsonProperty("originLocale")]
        public string? OriginLocale { get; set; }

        [JsonProperty("offers")]
        public IReadOnlyList<Offer> Offers { get; set; } = default!;

        [JsonProperty("components")]
        public IReadOnlyList<Placement> Components { get; set; } = default!;
    }

    /// <summary>
    /// Identifies the item that owns the slot's field, with the field Guid as a string in the
    /// 36-character hyphenated D format.
    /// </summary>
    [PreserveNames]
    public sealed class SlotField
    {
        [JsonProperty("item")]
        public StorePanelItemReference Item { get; set; } = default!;

        [JsonProperty("fieldId")]
        public string FieldId { get; set; } = default!;
    }

    /// <summary>
    /// A component key offered for the slot, together with its display name and an optional Group.
    /// </summary>
    [PreserveNames]
    public sealed class Offer
    {
        [JsonProperty("componentKey")]
        public string ComponentKey { get; set; } = default!;

        [JsonProperty("displayName")]
        public string DisplayName { get; set; } = default!;

        [JsonProperty("group")]
        public string? Group { get; set; }
    }

    /// <summary>
    /// A component instance already placed in the slot; DataSource is null when the placement has
    /// no data source item.
    /// </summary>
    [PreserveNames]
    public sealed class Placement
    {
        [JsonProperty("instanceKey")]
        public string InstanceKey { get; set; } = default!;

        [JsonProperty("componentKey")]
        public string ComponentKey { get; set; } = default!;

        [JsonProperty("typeName")]
        public string TypeName { get; set; } = default!;

        [JsonProperty("displayName")]
        public string DisplayName { get; set; } = default!;

        [JsonProperty("dataSource")]
        public StorePanelItemReference? DataSource { get; set; }

        [JsonProperty("settingsRevision")]
        public string? SettingsRevision { get; set; }
    }
}

/// <summary>
/// Every member except Available and Drafts is nullable, so an answer can carry just the flag and
/// leave the rest unset.
/// </summary>
[PreserveNames]
public sealed class StorePanelEndpointAnswer
{
    [JsonProperty("available")]
    public bool Available { get; set; }

    [JsonProperty("store")]
    public string? Store { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("address")]
    public string? Address { get; set; }

    [JsonProperty("locale")]
    public string? Locale { get; set; }

    [JsonProperty("drafts")]
    public bool Drafts { get; set; }

    [JsonProperty("credential")]
    public string? Credential { get; set; }

    [JsonProperty("baseItemQuery")]
    public string? BaseItemQuery { get; set; }

    [JsonProperty("refusal")]
    public string? Refusal { get; set; }
}

/// <summary>
/// Carries a content reference with the item id as a D-format string rather than a Guid, so the
/// JSON text does not depend on how the serializer formats Guids.
/// </summary>
[PreserveNames]
public sealed class StorePanelItemReference
{
    [JsonProperty("store")]
    public string Store { get; set; } = default!;

    [JsonProperty("itemId")]
    public string ItemId { get; set; } = default!;

    [JsonProperty("locale")]
    public string? Locale { get; set; }

    [JsonProperty("version")]
    public string? Version { get; set; }

    [JsonProperty("nativeId")]
    public string? NativeId { get; set; }

    /// <summary>
    /// Copies the reference member by member: StoreId becomes Store, and the Guid item id becomes
    /// its hyphenated D-format string.
    /// </summary>
    public static StorePanelItemReference Of(ContentRef reference) => new()
    {
        Store = reference.StoreId,
        ItemId = reference.ItemId.ToString("D"),
        Locale = reference.Locale,
        Version = reference.Version.Value,
        NativeId = reference.NativeId
    };
}

[PreserveNames]
public sealed class StorePanelLayoutAnswer
{
    [JsonProperty("available")]
    public bool Available { get; set; }

    [JsonProperty("store")]
    public string? Store { get; set; }

    [JsonProperty("kind")]
    public string? Kind { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Typed as object, so Newtonsoft serializes it by its runtime type and the answer can carry a
    /// document of any shape.
    /// </summary>
    [JsonProperty("document")]
    public object? Document { get; set; }
}

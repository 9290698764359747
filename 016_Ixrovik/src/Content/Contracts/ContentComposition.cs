using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Ixrovik.Content.Contracts
{
    // The behaviour a slot offers a caller that may place a component into it:
    // a component type the slot accepts. Display data only, like everything
    // else here: what a placement is written as is the target store's own
    // business (ComponentRefs for standard content), not this type's.
    public sealed class ComponentTypeOffer
    {
        /// <summary>
        /// Key and display name are required. A group may be omitted, but a present group has to be
        /// non-blank.
        /// </summary>
        public ComponentTypeOffer(string componentKey, string displayName, string? group = null)
        {
            ComponentKey = Utils.ContentArguments.Required(componentKey, nameof(componentKey));
            DisplayName = Utils.ContentArguments.Required(displayName, nameof(displayName));
            if (group != null && string.IsNullOrWhiteSpace(group))
            {
                throw new ArgumentException("A group cannot be blank; omit it instead.", nameof(group));
            }

            Group = group;
        }

        public string ComponentKey { get; }

        public string DisplayName { get; }

        // A presentation grouping the store files types under ("forms", say).
        // Grouping is a presenter's concern; a flat listing leaves it out.
        public string? Group { get; }
    }

    // One place a page's content may be placed: a named position in the
    // composition under an optional owner.
    public sealed class CompositionSlot
    {
        /// <summary>
        /// Constructor checks run before or between assignments, so an invalid slot throws and no
        /// partly built instance escapes.
        /// </summary>
        public CompositionSlot(
            string key,
            string displayName,
            IEnumerable<PlacedComponent> components,
            bool canEdit,
            IEnumerable<ComponentTypeOffer>? offers = null,
            int? capacity = null,
            bool placesComponents = true,
            string? ownerInstanceKey = null,
            CompositionSlotField? field = null,
            bool? isShared = null,
            FieldValueOrigin? origin = null,
            string? originLocale = null)
        {
            // OriginLocale and OtherLocale go together: naming a locale needs OtherLocale, and
            // OtherLocale needs a non-blank locale.
            if (originLocale != null && origin != FieldValueOrigin.OtherLocale)
            {
                throw new ArgumentException(
                    "A slot names the locale its components come from only when they come from another locale.",
                    nameof(originLocale));
            }

            if (origin == FieldValueOrigin.OtherLocale && string.IsNullOrWhiteSpace(originLocale))
            {
                throw new ArgumentException(
                    "A slot whose components come from another locale names that locale.",
                    nameof(originLocale));
            }

            IsShared = isShared;
            Origin = origin;
            OriginLocale = originLocale;
            if (ownerInstanceKey != null && string.IsNullOrWhiteSpace(ownerInstanceKey))
            {
                throw new ArgumentException(
                    "An owner cannot be blank; omit it for a slot of the page itself.",
                    nameof(ownerInstanceKey));
            }

            OwnerInstanceKey = ownerInstanceKey;
            Field = field;
            // A slot that places no components cannot be editable; a capacity, if given, is at
            // least 1.
            if (!placesComponents && canEdit)
            {
                throw new ArgumentException(
                    "A slot nothing is ever placed into cannot be edited.", nameof(canEdit));
            }

            PlacesComponents = placesComponents;
            if (capacity is < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity),
                    "A slot with a capacity holds at least one component.");
            }

            Capacity = capacity;
            Key = Utils.ContentArguments.Required(key, nameof(key));
            DisplayName = Utils.ContentArguments.Required(displayName, nameof(displayName));
            if (components == null)
            {
                throw new ArgumentNullException(nameof(components));
            }

            // The components are copied once, so later changes to the caller's sequence do not
            // change the slot.
            var placed = components.ToList();
            if (placed.Any(component => component == null))
            {
                throw new ArgumentException("A component cannot be null.", nameof(components));
            }

            Components = placed.AsReadOnly();
            CanEdit = canEdit;
            var slotOffers = offers?.ToList() ?? new List<ComponentTypeOffer>();
            if (slotOffers.Any(offer => offer == null))
            {
                throw new ArgumentException("An offer cannot be null.", nameof(offers));
            }

            // Offer keys are compared ignoring case, so "Form" and "form" count as the same type;
            // Offering uses the same comparison.
            if (slotOffers.Select(offer => offer.ComponentKey).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != slotOffers.Count)
            {
                throw new ArgumentException("A component type may be offered once per slot.", nameof(offers));
            }

            Offers = slotOffers.AsReadOnly();
        }

        public string Key { get; }

        // The structure that contains this position: for a slot a component
        // declares, the instance key of the placement in this same view. Null
        // for the page's own positions.
        public string? OwnerInstanceKey { get; }

        // Where a component's own slot comes from: the field it is declared
        // in, on the exact coordinate the source answers for.
        public CompositionSlotField? Field { get; }

        public string DisplayName { get; }

        public IReadOnlyList<PlacedComponent> Components { get; }

        public bool CanEdit { get; }

        // Whether a component may be placed here at all. A slot whose
        // components are placed by hand elsewhere offers nothing: there is
        // no "place component" control, and CanEdit has nothing to say
        // about a move or a removal that never existed here.
        public bool PlacesComponents { get; }

        // What this slot will accept. Empty for a page's own slot, and for a
        // slot whose placements are made elsewhere entirely.
        public IReadOnlyList<ComponentTypeOffer> Offers { get; }

        // How many components the slot holds at once; null is unbounded. A
        // presentation matter -- a tool's "offer place" affordance consults it
        // -- while the real contract is that placement is a request the store
        // may refuse.
        public int? Capacity { get; }

        // Whether this slot's components are shared with every language of
        // the item, as the store's field says (data.md LanguageInstance),
        // or null where the concept is meaningless: a slot of the page
        // itself. A consumer acting on shared-ness must treat null as "the
        // source says nothing" and never infer sharedness from an absent value.
        public bool? IsShared { get; }
        public FieldValueOrigin? Origin { get; }
        public string? OriginLocale { get; }

        /// <summary>
        /// True when the slot offers this component key, with case ignored.
        /// </summary>
        public bool Offering(string componentKey)
        {
            return Offers.Any(offer => string.Equals(offer.ComponentKey, componentKey, StringComparison.OrdinalIgnoreCase));
        }
    }

    // The place a structural owner declares its slot: the exact reference field
    // of the exact item version that response answered for.
    public sealed class CompositionSlotField
    {
        /// <summary>
        /// The field has to name a fixed item version, not a moving reference, and a non-empty
        /// field id.
        /// </summary>
        public CompositionSlotField(ContentRef item, Guid fieldId)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
            if (item.IsMoving)
            {
                throw new ArgumentException(
                    "A slot's field names the exact item that holds it.", nameof(item));
            }

            if (fieldId == Guid.Empty)
            {
                throw new ArgumentException("A field identity is required.", nameof(fieldId));
            }

            FieldId = fieldId;
        }

        public ContentRef Item { get; }

        public Guid FieldId { get; }
    }
}

/*
 * Describes creating one item from a template under a parent coordinate, and the receipt of a
 * single creation. Both constructors validate all their inputs and throw on the first violation.
 * The request copies its optional initial field values into a read-only dictionary, so an absent
 * map is stored as an empty one. The receipt ties the created item to its parent within the same
 * store and holds the revision to use for the next conditional write.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Ixrovik.Content
{
    /// <summary>Initial fields are optional.</summary>
    public sealed class ContentTemplateRootCreateRequest
    {
        public ContentTemplateRootCreateRequest(
            ContentEditCoordinate parent,
            Guid templateId,
            Guid itemId,
            string name,
            IReadOnlyDictionary<Guid, string> initialFields = null)
        {
            Parent = parent ?? throw new ArgumentNullException(nameof(parent));
            if (templateId == Guid.Empty)
                throw new ArgumentException("A template identity is required.", nameof(templateId));
            if (itemId == Guid.Empty)
                throw new ArgumentException("A created item identity is required.", nameof(itemId));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("An item name is required.", nameof(name));
            // Only field identities are checked; any value, including null, passes.
            if (initialFields != null
                && initialFields.Keys.Any(id => id == Guid.Empty))
            {
                throw new ArgumentException("Every initial field needs an identity.", nameof(initialFields));
            }
            TemplateId = templateId;
            ItemId = itemId;
            Name = name;
            // A null map becomes an empty dictionary, and a supplied map is copied so that later
            // caller changes do not affect the request.
            InitialFields = new ReadOnlyDictionary<Guid, string>(
                (initialFields ?? new Dictionary<Guid, string>())
                    .ToDictionary(pair => pair.Key, pair => pair.Value));
        }

        public ContentEditCoordinate Parent { get; }
        public Guid TemplateId { get; }
        public Guid ItemId { get; }
        public string Name { get; }
        public IReadOnlyDictionary<Guid, string> InitialFields { get; }
    }

    public sealed class ContentCreationReceipt
    {
        public ContentCreationReceipt(ContentEditCoordinate createdCoordinate,
            ContentEditCoordinate parentCoordinate,
            string expectedRevision,
            string warning = null)
        {
            CreatedCoordinate = createdCoordinate
                ?? throw new ArgumentNullException(nameof(createdCoordinate));
            ParentCoordinate = parentCoordinate
                ?? throw new ArgumentNullException(nameof(parentCoordinate));
            // The store identifiers are compared ordinally, so stores that differ only by case are
            // treated as different.
            if (!string.Equals(createdCoordinate.Item.StoreId,
                    parentCoordinate.Item.StoreId,
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Created item and parent must belong to the same store.",
                    nameof(parentCoordinate));
            }
            // Unlike the request types, a missing revision here throws ArgumentException rather
            // than ContentRevisionRequiredException.
            if (string.IsNullOrWhiteSpace(expectedRevision))
                throw new ArgumentException("A final creation revision is required.",
                    nameof(expectedRevision));
            // A null warning means there is none; a blank string is rejected.
            if (warning != null && string.IsNullOrWhiteSpace(warning))
                throw new ArgumentException("A warning cannot be blank.", nameof(warning));

            ExpectedRevision = expectedRevision;
            Warning = warning;
        }

        public ContentEditCoordinate CreatedCoordinate { get; }
        public ContentEditCoordinate ParentCoordinate { get; }
        public string ExpectedRevision { get; }
        public string Warning { get; }
    }
}

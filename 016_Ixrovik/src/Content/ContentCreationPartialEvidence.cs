/*
 * Records what is known about an item creation that did not finish cleanly: the parent it was made
 * under, why the outcome is uncertain, and optionally the created item and its last acknowledged
 * revision. The constructor refuses combinations that could not be exact.
 */
namespace Ixrovik.Content {
    using Ixrovik.Content.Contracts;

    public sealed class ContentCreationPartialEvidence {
        public ContentCreationPartialEvidence(ContentEditCoordinate parentCoordinate, string reason, ContentEditCoordinate? createdCoordinate = null, string? lastAcknowledgedRevision = null) {
            ParentCoordinate = parentCoordinate ?? throw new System.ArgumentNullException(nameof(parentCoordinate));
            if (string.IsNullOrWhiteSpace(reason)) throw new System.ArgumentException("An uncertainty reason is required.", nameof(reason));
            // Store ids compare ordinally, so "A" and "a" count as different stores.
            if (createdCoordinate != null && !string.Equals(createdCoordinate.Item.StoreId, parentCoordinate.Item.StoreId, System.StringComparison.Ordinal))
                throw new System.ArgumentException("Partial item and parent must belong to the same store.", nameof(createdCoordinate));
            // A revision needs a known created item, and a blank revision is refused. A created
            // coordinate without any revision is allowed.
            if (lastAcknowledgedRevision != null && (createdCoordinate == null || string.IsNullOrWhiteSpace(lastAcknowledgedRevision))) throw new System.ArgumentException("A partial revision requires an exact created coordinate.", nameof(lastAcknowledgedRevision));
            Reason = reason; CreatedCoordinate = createdCoordinate; LastAcknowledgedRevision = lastAcknowledgedRevision;
        }
        public ContentEditCoordinate ParentCoordinate { get; }
        public ContentEditCoordinate? CreatedCoordinate { get; }
        public string? LastAcknowledgedRevision { get; }
        public string Reason { get; }
    }
}

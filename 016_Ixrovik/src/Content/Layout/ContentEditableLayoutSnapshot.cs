/*
 * Holds one layout read for editing together with either a write token or a reason it cannot be
 * written, and the constructor enforces that exactly one of the two is present. A separate event
 * type records a layout change for an item and stores its values without checks.
 */
using System;
using Ixrovik.Content.Layout.Model;

namespace Ixrovik.Content.Layout
{
    /// <summary>Own-layer editor state; a tokenless snapshot is read-only.</summary>
    public sealed class ContentEditableLayoutSnapshot
    {
        public ContentEditableLayoutSnapshot(ContentEditCoordinate coordinate, LayoutDocument layout, string? revision, string? readOnlyReason = null, string? providerRestoreMetadata = null)
        {
            Coordinate = coordinate ?? throw new ArgumentNullException(nameof(coordinate));
            Layout = layout ?? throw new ArgumentNullException(nameof(layout));
            // Exactly one of revision and readOnlyReason is accepted: ("r7", null) is writable,
            // (null, "locked") is read-only, while (null, null), ("r7", "locked") and a whitespace
            // revision all throw; an empty but non-null reason beside a revision also throws.
            if (revision is not null && string.IsNullOrWhiteSpace(revision)) throw new ArgumentException("A revision cannot be blank.", nameof(revision));
            if (revision is null && string.IsNullOrWhiteSpace(readOnlyReason)) throw new ArgumentException("Tokenless layout reads require an explicit read-only reason.", nameof(readOnlyReason));
            if (revision is not null && readOnlyReason is not null) throw new ArgumentException("A read-only layout cannot carry a write token.", nameof(readOnlyReason));
            Revision = revision;
            ReadOnlyReason = readOnlyReason;
            ProviderRestoreMetadata = providerRestoreMetadata;
        }
        public ContentEditCoordinate Coordinate { get; }
        public LayoutDocument Layout { get; }
        public string? Revision { get; }
        public string? ReadOnlyReason { get; }
        /// <summary>
        /// CanWrite follows directly from the token, so after construction it cannot disagree with
        /// ReadOnlyReason.
        /// </summary>
        public bool CanWrite => Revision is not null;
        /// <summary>
        /// ProviderRestoreMetadata is stored unchecked and may be null in either mode.
        /// </summary>
        public string? ProviderRestoreMetadata { get; }
    }

    public sealed class ContentLayoutChangedEvent
    {
        /// <summary>
        /// Values are stored as given; a null or blank storeId is not rejected.
        /// </summary>
        public ContentLayoutChangedEvent(string storeId, Guid itemId, string? language, int? version, LayoutKind kind, bool notificationsSuppressed = false, Guid? sessionId = null)
        { StoreId = storeId; ItemId = itemId; Language = language; Version = version; Kind = kind; NotificationsSuppressed = notificationsSuppressed; SessionId = sessionId; }
        public string StoreId { get; }
        public Guid ItemId { get; }
        public string? Language { get; }
        public int? Version { get; }
        public LayoutKind Kind { get; }
        public bool NotificationsSuppressed { get; }
        public Guid? SessionId { get; }
    }
}

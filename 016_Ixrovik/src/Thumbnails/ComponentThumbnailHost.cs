using System;

namespace Ixrovik.Thumbnails
{
    /// <summary>
    /// One kept thumbnail. <see cref="Revision"/> is the optimistic-concurrency counter, so a pick
    /// made while the editor holds an older copy is not silently overwritten.
    /// </summary>
    public sealed class ComponentThumbnailRecord
    {
        /// <summary>Constructs a kept row; the medium and alternate text are present or absent together.</summary>
        /// <param name="scopeKey">The owning item's version scope key; required.</param>
        /// <param name="typeId">The component type slot; required.</param>
        /// <param name="mediumId">The picked picture item; null or absent reads back as cleared.</param>
        /// <param name="alternateText">The picture's retained alternate text; only with a medium.</param>
        /// <param name="revision">How many writes this slot has taken; at least 1 for a kept row.</param>
        /// <param name="modifiedBy">The user who last wrote the row, or null for writes with no running user.</param>
        /// <param name="modifiedUtc">When the row was last written, in UTC.</param>
        public ComponentThumbnailRecord(
            string scopeKey,
            string typeId,
            string mediumId,
            string alternateText,
            long revision,
            string modifiedBy,
            DateTime modifiedUtc)
        {
            // Keys are validated before the revision, so a bad key is reported first.
            ScopeKey = ComponentThumbnailKeys.Required(scopeKey, nameof(scopeKey));
            TypeId = ComponentThumbnailKeys.Required(typeId, nameof(typeId));
            // Revision 0 is reserved for "no row yet" in ComponentThumbnailChange, so a stored row
            // starts at 1.
            if (revision < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(revision), "A kept row has revision 1 or later.");
            }

            // A blank medium is normalized to null, meaning cleared.
            MediumId = string.IsNullOrWhiteSpace(mediumId) ? null : mediumId;
            // Alternate text is dropped silently when there is no medium, whereas
            // ComponentThumbnailChange throws for the same input.
            AlternateText = MediumId == null ? null : alternateText;
            Revision = revision;
            ModifiedBy = modifiedBy;
            ModifiedUtc = modifiedUtc;
        }

        /// <summary>The owning item's version scope key.</summary>
        public string ScopeKey { get; }

        /// <summary>The component type slot.</summary>
        public string TypeId { get; }

        /// <summary>The picked picture item, or null for cleared.</summary>
        public string MediumId { get; }

        /// <summary>The picture's retained alternate text; present only with a medium.</summary>
        public string AlternateText { get; }

        /// <summary>How many writes this slot has taken.</summary>
        public long Revision { get; }

        /// <summary>The user who last wrote the row; null where there was none.</summary>
        public string ModifiedBy { get; }

        /// <summary>When the row was last written, in UTC.</summary>
        public DateTime ModifiedUtc { get; }
    }

    /// <summary>
    /// A request to write one thumbnail. <see cref="ExpectedRevision"/> is the revision the caller's
    /// editable document was built from: the slot is written only while its present revision
    /// equals it, and zero means "no row yet". A clear is a write, not a deletion.
    /// </summary>
    public sealed class ComponentThumbnailChange
    {
        /// <summary>Constructs a write request; a cleared thumbnail carries no alternate text.</summary>
        /// <param name="scopeKey">The owning item's version scope key; required.</param>
        /// <param name="typeId">The component type slot; required.</param>
        /// <param name="expectedRevision">The revision the caller's document was built from; 0 for no row yet.</param>
        /// <param name="mediumId">The picture item, or null/empty to write cleared.</param>
        /// <param name="alternateText">The picture's alternate text; only with a medium.</param>
        /// <param name="modifiedBy">The user stamping the write, or null.</param>
        /// <param name="modifiedUtc">The write's UTC time.</param>
        public ComponentThumbnailChange(
            string scopeKey,
            string typeId,
            long expectedRevision,
            string mediumId,
            string alternateText,
            string modifiedBy,
            DateTime modifiedUtc)
        {
            ScopeKey = ComponentThumbnailKeys.Required(scopeKey, nameof(scopeKey));
            TypeId = ComponentThumbnailKeys.Required(typeId, nameof(typeId));
            // Zero is allowed and asks for the row to be created; negative values have no meaning.
            if (expectedRevision < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(expectedRevision));
            }

            ExpectedRevision = expectedRevision;
            MediumId = string.IsNullOrWhiteSpace(mediumId) ? null : mediumId;
            // Checked after normalization, so a whitespace medium with alternate text is refused.
            // An empty alternate text is still allowed on a clear.
            if (MediumId == null && alternateText != null)
            {
                throw new ArgumentException(
                    "A cleared thumbnail has no picture to describe.", nameof(alternateText));
            }

            AlternateText = alternateText;
            ModifiedBy = modifiedBy;
            ModifiedUtc = modifiedUtc;
        }

        /// <summary>The owning item's version scope key.</summary>
        public string ScopeKey { get; }

        /// <summary>The component type slot.</summary>
        public string TypeId { get; }

        /// <summary>The revision the caller's document was built from; 0 for "create the row".</summary>
        public long ExpectedRevision { get; }

        /// <summary>The picture item, or null to write cleared.</summary>
        public string MediumId { get; }

        /// <summary>The picture's alternate text; present only with a medium.</summary>
        public string AlternateText { get; }

        /// <summary>The user stamping the write, or null when there was no running user.</summary>
        public string ModifiedBy { get; }

        /// <summary>The write's UTC time.</summary>
        public DateTime ModifiedUtc { get; }
    }

    /// <summary>Whether a write was accepted, and if not, what the slot holds now.</summary>
    public sealed class ComponentThumbnailWriteResult
    {
        /// <summary>
        /// Built only through Accepted and Stale, so Written and the meaning of Revision always
        /// agree.
        /// </summary>
        private ComponentThumbnailWriteResult(bool written, long revision)
        {
            Written = written;
            Revision = revision;
        }

        /// <summary>The write was applied; <see cref="Revision"/> is the stored revision.</summary>
        /// <param name="revision">The stored revision after the write.</param>
        public static ComponentThumbnailWriteResult Accepted(long revision)
        {
            return new ComponentThumbnailWriteResult(true, revision);
        }

        /// <summary>The write was refused as stale; <see cref="Revision"/> is what the slot holds now.</summary>
        /// <param name="current">The revision the slot holds now.</param>
        public static ComponentThumbnailWriteResult Stale(long current)
        {
            return new ComponentThumbnailWriteResult(false, current);
        }

        /// <summary>Whether the write was applied.</summary>
        public bool Written { get; }

        /// <summary>
        /// The stored revision after an accepted write, or the revision the slot holds now after a
        /// refused one.
        /// </summary>
        public long Revision { get; }
    }
}

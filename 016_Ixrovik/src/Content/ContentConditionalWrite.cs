/*
 * Immutable value objects for an optimistic-concurrency save: a request carries the field changes
 * together with the revision the caller expects the item to be at, and a receipt records what came
 * back after the commit. Each constructor checks all of its rules before it returns, so an
 * instance that exists already satisfies them. A receipt describes one of three outcomes: a
 * surviving item with a revision, a surviving item whose revision could not be reloaded, or a
 * deleted item. It can also report that the write moved another surviving coordinate's storage
 * revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Content
{
    public sealed class ContentConditionalSaveRequest
    {
        public ContentConditionalSaveRequest(
            ContentEditCoordinate coordinate,
            IReadOnlyList<ContentFieldChange> fields,
            string expectedRevision,
            string userName,
            bool updateStatistics = true)
        {
            Coordinate = coordinate ?? throw new ArgumentNullException(nameof(coordinate));
            if (fields == null)
                throw new ArgumentNullException(nameof(fields));
            // Null entries and empty identities are rejected first, so the duplicate check below
            // never reads FieldId from a null entry.
            if (fields.Any(field => field == null || field.FieldId == Guid.Empty))
                throw new ArgumentException("Every change needs a field identity.", nameof(fields));
            // Duplicate identities shrink the distinct count. For example, changes with ids A, B
            // and A give 2 distinct against a count of 3, and the constructor throws.
            if (fields.Select(field => field.FieldId).Distinct().Count() != fields.Count)
                throw new ArgumentException("A field may appear only once.", nameof(fields));
            // A blank token throws ContentRevisionRequiredException rather than ArgumentException,
            // so callers can tell a missing revision apart from malformed fields.
            if (string.IsNullOrWhiteSpace(expectedRevision))
                throw new ContentRevisionRequiredException();
            // The changes are copied into a new array, so later edits to the caller's list do not
            // alter this request.
            Fields = Array.AsReadOnly(fields.ToArray());
            ExpectedRevision = expectedRevision;
            // Only null is rejected here; an empty or whitespace user name is accepted.
            UserName = userName ?? throw new ArgumentNullException(nameof(userName));
            UpdateStatistics = updateStatistics;
        }

        public ContentEditCoordinate Coordinate { get; }
        public IReadOnlyList<ContentFieldChange> Fields { get; }
        public string ExpectedRevision { get; }
        public string UserName { get; }
        public bool UpdateStatistics { get; }
    }

    public sealed class ContentConditionalWriteReceipt
    {
        /// <summary>
        /// <paramref name="fieldValueHash"/> is the hash recorded under the
        /// committed revision, or null when the store showed none; it is only
        /// allowed for a write that left a revision.
        /// </summary>
        public ContentConditionalWriteReceipt(
            ContentEditCoordinate coordinate,
            string revision,
            bool deleted = false,
            string revisionUnavailableReason = null,
            string warning = null,
            ContentOwnerRevisionMove ownerMove = null,
            string fieldValueHash = null,
            string recoveryWarning = null)
        {
            // An owner move cannot come with a deletion, and it must name a coordinate that
            // differs from this one by item, locale or version, as ContentEditCoordinate equality
            // decides.
            if (ownerMove != null && (deleted || ownerMove.Owner.Equals(coordinate)))
                throw new ArgumentException(
                    "An owner move names another, surviving coordinate's storage.",
                    nameof(ownerMove));
            OwnerMove = ownerMove;
            // A fingerprint needs a surviving item with a non-blank revision, so it is rejected on
            // a deleted item and on a receipt that only carries a reload reason.
            if (fieldValueHash != null && (deleted || string.IsNullOrWhiteSpace(revision)))
                throw new ArgumentException("A field fingerprint describes a write that left a revision.", nameof(fieldValueHash));
            if (fieldValueHash != null && string.IsNullOrWhiteSpace(fieldValueHash))
                throw new ArgumentException("A field fingerprint is a value's hash; use null when the store showed none.", nameof(fieldValueHash));
            FieldValueHash = fieldValueHash;
            Coordinate = coordinate
                ?? throw new ArgumentNullException(nameof(coordinate));
            // The three allowed shapes are: deleted with revision and reason both null; surviving
            // with a non-blank revision and a null reason; surviving with a null revision and a
            // non-blank reason. For example, deleted=false, revision=" " and reason=null takes the
            // last branch, the blank check is true, and the constructor throws.
            if (deleted
                ? revision != null || revisionUnavailableReason != null
                : revision == null
                    ? string.IsNullOrWhiteSpace(revisionUnavailableReason)
                    : string.IsNullOrWhiteSpace(revision) || revisionUnavailableReason != null)
            {
                throw new ArgumentException(
                    "A surviving item needs a committed revision or an explicit post-commit reload reason; a deleted item has neither.",
                    nameof(revision));
            }
            Revision = revision;
            Deleted = deleted;
            RevisionUnavailableReason = revisionUnavailableReason;
            // Neither warning is validated, so blank strings are stored as given.
            Warning = warning;
            RecoveryWarning = recoveryWarning;
        }

        public ContentEditCoordinate Coordinate { get; }
        public string Revision { get; }
        public bool Deleted { get; }
        public string RevisionUnavailableReason { get; }
        public string Warning { get; }

        /// <summary>The warnings the store reported with the committed write; null when it
        /// reported none.</summary>
        public string RecoveryWarning { get; }

        /// <summary>
        /// Present when the write also moved the revision of another,
        /// surviving coordinate's storage. Null for writes that target
        /// their own storage.
        /// </summary>
        public ContentOwnerRevisionMove OwnerMove { get; }

        /// <summary>
        /// Hash recorded under the committed revision, when known (see the
        /// constructor). Null is omitted when serialized.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string FieldValueHash { get; }
    }

    /// <summary>
    /// A revision transition of an owner item's storage, from Before to After.
    /// </summary>
    public sealed class ContentOwnerRevisionMove
    {
        /// <summary>
        /// Both revisions must be non-blank. They are not compared with each other, so Before may
        /// equal After.
        /// </summary>
        public ContentOwnerRevisionMove(ContentEditCoordinate owner, string before, string after)
        {
            Owner = owner ?? throw new ArgumentNullException(nameof(owner));
            if (string.IsNullOrWhiteSpace(before))
                throw new ArgumentException("The owner's revision before the write is required.", nameof(before));
            if (string.IsNullOrWhiteSpace(after))
                throw new ArgumentException("The owner's revision after the write is required.", nameof(after));
            Before = before;
            After = after;
        }

        /// <summary>The surviving coordinate whose storage moved.</summary>
        public ContentEditCoordinate Owner { get; }
        public string Before { get; }
        public string After { get; }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// The answer to a request to EDIT an item — the editing-side counterpart of `Item`.
    /// </summary>
    public sealed class EditingView
    {
        /// <summary>A stable `UncheckedReasonCode` for an unchecked storage save.</summary>
        public const string UncheckedStorageCode = "unchecked-storage";

        public EditingView(
            ContentRef reference,
            ContentSchemaSummary schema,
            IEnumerable<FieldValue> fields,
            IEnumerable<StoreOperationCapability> operations,
            RevisionToken? revision,
            string backendId,
            string? readOnlyReason = null,
            string? uncheckedReason = null,
            string? uncheckedReasonCode = null,
            RevisionToken? readRevision = null,
            string? itemName = null,
            Guid? itemParentId = null)
        {
            Reference = reference ?? throw new ArgumentNullException(nameof(reference));
            // A moving version selector names no fixed state, so it cannot be paired with a
            // revision fence.
            if (reference.IsMoving)
                throw new ArgumentException("An editing view answers a moving lookup with an exact coordinate.", nameof(reference));
            Schema = schema ?? throw new ArgumentNullException(nameof(schema));
            if (fields == null)
                throw new ArgumentNullException(nameof(fields));
            if (operations == null)
                throw new ArgumentNullException(nameof(operations));

            var fieldList = fields.ToList();
            if (fieldList.Any(field => field == null))
                throw new ArgumentException("A field cannot be null.", nameof(fields));
            // Field names must be unique under ordinal comparison, so lookup by name returns at
            // most one field; `Title` and `title` are two separate fields.
            if (fieldList.Select(field => field.Name).Distinct(StringComparer.Ordinal).Count() != fieldList.Count)
                throw new ArgumentException("A view lists each field once.", nameof(fields));
            // Every field's kind must be one the contract covers; a store lists a field
            // it has no canonical form for as NativeText.
            var uncovered = fieldList.FirstOrDefault(field => !CoveredFieldKinds.Covers(field.Kind));
            if (uncovered != null)
                throw new ArgumentException(
                    "The field '" + uncovered.Name + "' is listed as " + uncovered.Kind + ", a kind the editing contract does not carry; a store lists a field it has no canonical form for as NativeText.",
                    nameof(fields));

            var operationList = operations.ToList();
            if (operationList.Any(operation => operation == null))
                throw new ArgumentException("An operation capability cannot be null.", nameof(operations));
            // Each operation is declared once, so GuaranteeOf returns the only guarantee there is,
            // not just the first.
            if (operationList.Select(operation => operation.Operation).Distinct().Count() != operationList.Count)
                throw new ArgumentException("A view declares each operation once.", nameof(operations));

            Fields = fieldList.AsReadOnly();
            Operations = operationList.AsReadOnly();

            if (readOnlyReason != null && readOnlyReason.Trim().Length == 0)
                throw new ArgumentException("A read-only view states its reason; use null for an editable view.", nameof(readOnlyReason));

            // Every view is either read-only with a stated reason or editable with a revision; a
            // view can never be editable without a fence.
            if (readOnlyReason == null && revision == null)
                throw new ArgumentException(
                    "An editable view carries the revision its next write expects; a view without one is read-only and says why.",
                    nameof(revision));

            ReadOnlyReason = readOnlyReason;
            Revision = revision;

            if (uncheckedReason != null)
            {
                if (uncheckedReason.Trim().Length == 0)
                    throw new ArgumentException("An unchecked save states its reason; use null for a view whose next save is fenced.", nameof(uncheckedReason));
                // An unchecked reason is only valid on an editable view; on a read-only view it
                // throws.
                if (readOnlyReason != null)
                    throw new ArgumentException("Only an editable view has a next save to state as unchecked; a read-only view states why it cannot be written.", nameof(uncheckedReason));
            }

            if (uncheckedReasonCode != null)
            {
                if (uncheckedReason == null)
                    throw new ArgumentException("A reason code qualifies a stated reason; state the reason too.", nameof(uncheckedReasonCode));
                if (uncheckedReasonCode.Trim().Length == 0)
                    throw new ArgumentException("A reason code is a stable token; use null for none.", nameof(uncheckedReasonCode));
            }

            UncheckedReason = uncheckedReason;
            UncheckedReasonCode = uncheckedReasonCode;

            // When both are given they must be the same token. A read-only view may carry only a
            // read revision.
            if (readRevision != null && revision != null && !readRevision.Equals(revision))
                throw new ArgumentException(
                    "An editable view's read revision is its revision; a store issues one token for one state of a version.",
                    nameof(readRevision));
            ReadRevision = revision ?? readRevision;

            if (itemName != null && itemName.Trim().Length == 0)
                throw new ArgumentException("A stated item name is a name; use null when the store states none.", nameof(itemName));
            // A parent without a name is rejected, but a name without a parent is allowed.
            if (itemName == null && itemParentId.HasValue)
                throw new ArgumentException("A store states an item's parent with its name.", nameof(itemParentId));
            ItemName = itemName;
            // An empty parent GUID is stored as null, so callers only ever test HasValue.
            ItemParentId = itemParentId == Guid.Empty ? null : itemParentId;

            // The stamp covers the backend and the fields' names, kinds and writability, but not
            // the reference or the revision, so views of two items with the same schema share a
            // stamp.
            Route = EditingRouteMarker.ForContract(backendId, Fingerprint(Schema, fieldList));
        }

        /// <summary>
        /// The revision the value was read at: the view's revision when it has one, else
        /// the read revision the store stated.
        /// </summary>
        public RevisionToken? ReadRevision { get; }

        /// <summary>The item's own name as the store stated it, or null.</summary>
        public string? ItemName { get; }

        /// <summary>The item's parent when the store stated it; an empty id is null.</summary>
        public Guid? ItemParentId { get; }

        /// <summary>
        /// Why this view's next save is unchecked, or null when it is fenced by the
        /// version's own revision.
        /// </summary>
        public string? UncheckedReason { get; }

        /// <summary>
        /// A stable machine code qualifying <see cref="UncheckedReason"/>, such as
        /// <see cref="UncheckedStorageCode"/>; null when none is stated.
        /// </summary>
        public string? UncheckedReasonCode { get; }

        /// <summary>True when the next save is fenced rather than unchecked.</summary>
        public bool IsSaveChecked => UncheckedReason == null;

        public ContentRef Reference { get; }

        public ContentSchemaSummary Schema { get; }

        public IReadOnlyList<FieldValue> Fields { get; }

        /// <summary>What the store offers for THIS exact version, each declaration carrying its guarantee.</summary>
        public IReadOnlyList<StoreOperationCapability> Operations { get; }

        /// <summary>The revision the next write expects; provider-specific, opaque. Always set on an editable view.</summary>
        public RevisionToken? Revision { get; }

        /// <summary>Why this answer cannot be saved at all; null when it can.</summary>
        public string? ReadOnlyReason { get; }

        public bool CanEdit => ReadOnlyReason == null;

        /// <summary>A stamp of the backend and the schema's fields: equal stamps mean the same editing contract.</summary>
        public EditingRouteMarker Route { get; }

        public FieldValue? Field(string name)
        {
            ContentArguments.Required(name, nameof(name));
            foreach (var field in Fields)
                if (string.Equals(field.Name, name, StringComparison.Ordinal))
                    return field;
            return null;
        }

        /// <summary>
        /// The field WITH the given native field ID. Null when no field carries that id
        /// (the empty guid matches nothing).
        /// </summary>
        public FieldValue? Field(Guid fieldId)
        {
            // The empty GUID is the id of a field with no native id, so it must not match the
            // first such field.
            if (fieldId == Guid.Empty)
                return null;
            foreach (var field in Fields)
                if (field.FieldId == fieldId)
                    return field;
            return null;
        }

        /// <summary>
        /// The guarantee an operation carries on this version — `None` when the view does
        /// not declare it at all.
        /// </summary>
        public OperationGuarantee GuaranteeOf(ContentOperation operation)
        {
            // An undefined operation throws instead of reporting None.
            if (!Enum.IsDefined(typeof(ContentOperation), operation))
                throw new ArgumentOutOfRangeException(nameof(operation));
            foreach (var capability in Operations)
                if (capability.Operation == operation)
                    return capability.Guarantee;
            return OperationGuarantee.None;
        }

        public bool Supports(ContentOperation operation) => GuaranteeOf(operation) != OperationGuarantee.None;

        /// <summary>The schema's type key and its fields in ordinal name order, with kind and writability, hashed with FNV-1a.</summary>
        private static string Fingerprint(ContentSchemaSummary schema, IReadOnlyList<FieldValue> fields)
        {
            // Control characters separate each field and each part of a field, so joined text
            // cannot pass for another split: name `ab` with kind 1 never hashes like `a` then
            // `b1`.
            var text = new StringBuilder(schema.TypeKey);
            // ORDINAL order, so the fingerprint does not depend on culture.
            foreach (var field in fields.OrderBy(field => field.Name, StringComparer.Ordinal))
                text.Append('\u001F').Append(field.Name)
                    .Append('\u001E').Append(((int)field.Kind).ToString(CultureInfo.InvariantCulture))
                    // Writability is part of the stamp.
                    .Append('\u001E').Append(field.CanWrite ? '1' : '0');
            return Fnv1a(text.ToString());
        }

        private static string Fnv1a(string text)
        {
            const ulong offset = 14695981039346656037ul;
            const ulong prime = 1099511628211ul;
            var hash = offset;
            // Hashes UTF-8 bytes, so the stamp does not depend on the platform's string encoding;
            // the result is always 16 lowercase hex digits.
            foreach (var b in Encoding.UTF8.GetBytes(text))
            {
                hash ^= b;
                hash *= prime;
            }
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }
    }
}

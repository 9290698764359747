/*
 * Inputs, results and recovery evidence for a page layout write that hard-deletes datasource
 * items. Each participant wraps a conditional delete request and pins the expected parent plus
 * either a template id or a type key. A finished run yields a result with the page receipt, one
 * delete receipt per datasource and an optional restored own-layer preimage. When a run stops part
 * way, partial evidence records the page, the deletes already acknowledged with their backups, the
 * coordinate whose outcome is unknown and the prior layout, and the incomplete exception carries
 * that evidence to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Operations;
using Ixrovik.Providers;
using Ixrovik.Utils;

namespace Ixrovik.Content.Layout
{
    /// <summary>One committed-leaf deletion.</summary>
    public sealed class ContentLayoutLeafDeleteParticipant
    {
        /// <summary>Creates an exact-template hard-delete participant.</summary>
        public ContentLayoutLeafDeleteParticipant(ContentConditionalDeleteRequest delete, Guid expectedParentId, Guid expectedTemplateId)
        {
            Delete = delete ?? throw new ArgumentNullException(nameof(delete));
            // Only hard deletes that request root backup capture are admitted, so every deletion
            // in a batch asks for a backup.
            if (delete.Mode != ContentDeleteMode.Hard) throw new ArgumentException("A layout batch supports hard leaf deletion only.", nameof(delete));
            if (!delete.CaptureRootBackup) throw new ArgumentException("A layout batch requires a faithful root backup for every deletion.", nameof(delete));
            if (expectedParentId == Guid.Empty) throw new ArgumentException("An exact expected parent is required.", nameof(expectedParentId));
            if (expectedTemplateId == Guid.Empty) throw new ArgumentException("An exact expected template is required.", nameof(expectedTemplateId));
            // This constructor leaves ExpectedTypeKey null, so a non-null type key marks a
            // participant built by the other constructor.
            ExpectedParentId = expectedParentId;
            ExpectedTemplateId = expectedTemplateId;
        }

        /// <summary>Creates a participant identified by its exact type key.</summary>
        public ContentLayoutLeafDeleteParticipant(ContentConditionalDeleteRequest delete, Guid expectedParentId, string expectedTypeKey)
        {
            Delete = delete ?? throw new ArgumentNullException(nameof(delete));
            if (delete.Mode != ContentDeleteMode.Hard) throw new ArgumentException("A layout batch supports hard leaf deletion only.", nameof(delete));
            if (!delete.CaptureRootBackup) throw new ArgumentException("A layout batch requires a faithful root backup for every deletion.", nameof(delete));
            if (expectedParentId == Guid.Empty) throw new ArgumentException("An exact expected parent is required.", nameof(expectedParentId));
            if (string.IsNullOrWhiteSpace(expectedTypeKey)) throw new ArgumentException("An exact expected type key is required.", nameof(expectedTypeKey));
            // Here ExpectedTemplateId stays Guid.Empty, which the first constructor never allows,
            // so Guid.Empty identifies a type-key participant.
            ExpectedParentId = expectedParentId;
            ExpectedTypeKey = expectedTypeKey;
        }
        public ContentConditionalDeleteRequest Delete { get; }
        public Guid ExpectedParentId { get; }
        public Guid ExpectedTemplateId { get; }
        public string? ExpectedTypeKey { get; }
    }

    /// <summary>Opaque own-layer recovery state.</summary>
    public sealed class ContentLayoutOwnLayerPreimage
    {
        public ContentLayoutOwnLayerPreimage(ContentEditCoordinate coordinate, LayoutKind kind, string opaquePreimage, bool hasDefinition, bool unversionedStore = false)
        {
            Coordinate = coordinate ?? throw new ArgumentNullException(nameof(coordinate));
            // Whether the coordinate counts as exact depends on unversionedStore, and the error
            // text is built from the same flag so message and check agree.
            if (!ContentStoreVersioning.IsExactVersion(coordinate, unversionedStore)) throw new ArgumentException(ContentStoreVersioning.ExactVersionRule(unversionedStore, "page"), nameof(coordinate));
            // Only Shared and Final pass; any other LayoutKind value, including undefined numeric
            // ones, throws.
            if (kind is not (LayoutKind.Shared or LayoutKind.Final)) throw new ArgumentOutOfRangeException(nameof(kind));
            // The preimage string is kept as given and not parsed here.
            if (string.IsNullOrWhiteSpace(opaquePreimage)) throw new ArgumentException("An exact own-layer preimage is required.", nameof(opaquePreimage));
            Kind = kind; OpaquePreimage = opaquePreimage; HasDefinition = hasDefinition;
        }
        public ContentEditCoordinate Coordinate { get; }
        public LayoutKind Kind { get; }
        public string OpaquePreimage { get; }
        public bool HasDefinition { get; }
    }

    public sealed class ContentLayoutLeafDeleteResult
    {
        public ContentLayoutLeafDeleteResult(ContentConditionalWriteReceipt pageReceipt, IEnumerable<ContentConditionalDeleteReceipt> datasourceDeletes, ContentWriteGuarantee guarantee)
            : this(pageReceipt, datasourceDeletes, null, guarantee) { }
        public ContentLayoutLeafDeleteResult(ContentConditionalWriteReceipt pageReceipt, IEnumerable<ContentConditionalDeleteReceipt> datasourceDeletes, ContentLayoutOwnLayerPreimage? restoredOwnLayer, ContentWriteGuarantee guarantee)
        {
            PageReceipt = pageReceipt ?? throw new ArgumentNullException(nameof(pageReceipt));
            // The page must survive the write, so a receipt reporting deletion is refused.
            if (pageReceipt.Deleted) throw new ArgumentException("The page receipt cannot acknowledge deletion.", nameof(pageReceipt));
            // The sequence is enumerated once into an array, so a lazy source runs a single time
            // and later changes to it do not reach the result.
            var deletes = (datasourceDeletes ?? throw new ArgumentNullException(nameof(datasourceDeletes))).ToArray();
            // Nulls are rejected first because the id check below reads WriteReceipt on each
            // entry.
            if (deletes.Any(value => value is null)) throw new ArgumentException("A datasource delete receipt cannot be null.", nameof(datasourceDeletes));
            // Duplicate item ids are refused even if other coordinate parts differ; receipts for
            // items A, B, A give 2 distinct ids against a length of 3 and throw.
            if (deletes.Select(value => value.WriteReceipt.Coordinate.Item.ItemId).Distinct().Count() != deletes.Length) throw new ArgumentException("A datasource identity may appear only once.", nameof(datasourceDeletes));
            DatasourceDeletes = new ReadOnlyCollection<ContentConditionalDeleteReceipt>(deletes);
            // A restored layer must sit on the same coordinate as the acknowledged page, and then
            // the page receipt must carry a non-blank revision; without a restored layer a blank
            // revision is allowed.
            if (restoredOwnLayer is not null && (!restoredOwnLayer.Coordinate.Equals(pageReceipt.Coordinate) || string.IsNullOrWhiteSpace(pageReceipt.Revision))) throw new ArgumentException("Restored own-layer state must match the acknowledged page.", nameof(restoredOwnLayer));
            RestoredOwnLayer = restoredOwnLayer;
            Guarantee = ContentWriteGuarantees.RequireKnown(guarantee);
        }
        public ContentConditionalWriteReceipt PageReceipt { get; }
        public IReadOnlyList<ContentConditionalDeleteReceipt> DatasourceDeletes { get; }
        public ContentLayoutOwnLayerPreimage? RestoredOwnLayer { get; }
        public ContentWriteGuarantee Guarantee { get; }
    }

    public sealed class ContentLayoutLeafDeletedEvidence
    {
        public ContentLayoutLeafDeletedEvidence(ContentConditionalWriteReceipt writeReceipt, ContentRootBackup? rootBackup)
        {
            WriteReceipt = writeReceipt ?? throw new ArgumentNullException(nameof(writeReceipt));
            // Only a receipt that reports deletion can serve as evidence.
            if (!writeReceipt.Deleted) throw new ArgumentException("A deletion acknowledgement is required.", nameof(writeReceipt));
            // A backup is optional, but when present its item must equal the deleted coordinate's
            // item.
            if (rootBackup is not null && !rootBackup.Item.Equals(writeReceipt.Coordinate.Item)) throw new ArgumentException("The backup belongs to another deleted participant.", nameof(rootBackup));
            RootBackup = rootBackup;
        }
        public ContentConditionalWriteReceipt WriteReceipt { get; }
        public ContentRootBackup? RootBackup { get; }
    }

    public sealed class ContentLayoutLeafDeletePartialEvidence
    {
        public ContentLayoutLeafDeletePartialEvidence(ContentEditCoordinate pageCoordinate, string reason,
            ContentConditionalWriteReceipt? pageReceipt, IEnumerable<ContentLayoutLeafDeletedEvidence> acknowledgedDeletes,
            ContentEditCoordinate uncertainCoordinate, ContentLayoutOwnLayerPreimage? previousLayout = null)
        {
            PageCoordinate = pageCoordinate ?? throw new ArgumentNullException(nameof(pageCoordinate));
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("A recovery reason is required.", nameof(reason));
            // A page receipt, when given, must be for this exact page and must not report
            // deletion.
            if (pageReceipt is not null && (!pageReceipt.Coordinate.Equals(pageCoordinate) || pageReceipt.Deleted)) throw new ArgumentException("The page evidence belongs to another participant.", nameof(pageReceipt));
            var deletes = (acknowledgedDeletes ?? throw new ArgumentNullException(nameof(acknowledgedDeletes))).ToArray();
            // Each acknowledged delete must be non-null, report deletion, sit in the page's store
            // and not be the page itself, and their item ids must be distinct; the string !=
            // comparison is ordinal.
            if (deletes.Any(value => value is null || !value.WriteReceipt.Deleted || value.WriteReceipt.Coordinate.Item.StoreId != pageCoordinate.Item.StoreId || value.WriteReceipt.Coordinate.Item.ItemId == pageCoordinate.Item.ItemId)
                || deletes.Select(value => value.WriteReceipt.Coordinate.Item.ItemId).Distinct().Count() != deletes.Length)
                throw new ArgumentException("Deletion evidence must name distinct exact participants.", nameof(acknowledgedDeletes));
            // The uncertain coordinate only has to share the page's store, so it may name the page
            // or any datasource.
            UncertainCoordinate = uncertainCoordinate ?? throw new ArgumentNullException(nameof(uncertainCoordinate));
            if (uncertainCoordinate.Item.StoreId != pageCoordinate.Item.StoreId) throw new ArgumentException("Uncertain work belongs to another store.", nameof(uncertainCoordinate));
            // A prior layout, when given, must belong to the same page coordinate.
            if (previousLayout is not null && !previousLayout.Coordinate.Equals(pageCoordinate)) throw new ArgumentException("The recovery preimage belongs to another page.", nameof(previousLayout));
            PreviousLayout = previousLayout;
            Reason = reason; PageReceipt = pageReceipt;
            AcknowledgedDeletes = new ReadOnlyCollection<ContentLayoutLeafDeletedEvidence>(deletes);
        }
        public ContentEditCoordinate PageCoordinate { get; }
        public string Reason { get; }
        public ContentConditionalWriteReceipt? PageReceipt { get; }
        public IReadOnlyList<ContentLayoutLeafDeletedEvidence> AcknowledgedDeletes { get; }
        public ContentEditCoordinate UncertainCoordinate { get; }
        public ContentLayoutOwnLayerPreimage? PreviousLayout { get; }
    }

    public sealed class ContentLayoutLeafDeleteIncompleteException : ContentWriteException
    {
        /// <summary>
        /// The exception message is the evidence reason; null evidence throws ArgumentNullException
        /// while the base constructor's arguments are evaluated.
        /// </summary>
        public ContentLayoutLeafDeleteIncompleteException(ContentLayoutLeafDeletePartialEvidence evidence, Exception? inner = null) : base((evidence ?? throw new ArgumentNullException(nameof(evidence))).Reason, inner) => Evidence = evidence;
        public ContentLayoutLeafDeletePartialEvidence Evidence { get; }
    }
}

/*
 * Inputs and outcomes for one page layout write that also creates a new datasource item beneath a
 * parent. The request pairs the page coordinate, its expected revision and the new layout with a
 * participant that describes the creation and the parent's expected revision. A success yields a
 * result holding the page and creation receipts plus the parent revision that was checked, while a
 * refusal or partial evidence describes the other endings. Every constructor validates its
 * arguments, so any instance that exists has passed these checks.
 */
using System;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Operations;
using Ixrovik.Utils;

namespace Ixrovik.Content.Layout
{
    /// <summary>A fresh datasource leaf with its exact parent read token.</summary>
    public sealed class ContentLayoutLeafCreateParticipant
    {
        public ContentLayoutLeafCreateParticipant(ContentTemplateRootCreateRequest creation, string parentExpectedRevision)
        {
            Creation = creation ?? throw new ArgumentNullException(nameof(creation));
            // Version 0 or any negative version is rejected, so the parent must be named at one
            // exact version.
            if (creation.Parent.Version <= 0) throw new ArgumentException("A positive exact parent version is required.", nameof(creation));
            // These checks compare ids only, so a leaf sharing its parent's or its template's id
            // is refused whatever else differs.
            if (creation.ItemId == creation.Parent.Item.ItemId) throw new ArgumentException("The created leaf must differ from its parent.", nameof(creation));
            if (creation.ItemId == creation.TemplateId) throw new ArgumentException("The created leaf must differ from its template.", nameof(creation));
            // A blank parent revision raises ContentRevisionRequiredException rather than
            // ArgumentException, so callers can catch a missing token apart from other bad input.
            if (string.IsNullOrWhiteSpace(parentExpectedRevision)) throw new ContentRevisionRequiredException();
            ParentExpectedRevision = parentExpectedRevision;
        }
        public ContentTemplateRootCreateRequest Creation { get; }
        public string ParentExpectedRevision { get; }
    }

    /// <summary>One page write that creates a datasource leaf.</summary>
    public sealed class ContentLayoutLeafCreateRequest
    {
        private readonly LayoutDocument _layout;
        public ContentLayoutLeafCreateRequest(ContentEditCoordinate pageCoordinate, LayoutDocument layout, string expectedPageRevision, ContentLayoutLeafCreateParticipant datasource)
        {
            PageCoordinate = pageCoordinate ?? throw new ArgumentNullException(nameof(pageCoordinate));
            // As with the parent, version 0 or below is refused for the page.
            if (pageCoordinate.Version <= 0) throw new ArgumentException("A positive exact page version is required.", nameof(pageCoordinate));
            if (string.IsNullOrWhiteSpace(expectedPageRevision)) throw new ContentRevisionRequiredException();
            ExpectedPageRevision = expectedPageRevision;
            Datasource = datasource ?? throw new ArgumentNullException(nameof(datasource));
            var creation = datasource.Creation;
            // Store ids are compared ordinally, so "Main" and "main" count as different stores and
            // the request throws.
            if (!string.Equals(pageCoordinate.Item.StoreId, creation.Parent.Item.StoreId, StringComparison.Ordinal)) throw new ArgumentException("The page and created leaf must belong to the same exact store.", nameof(datasource));
            if (creation.ItemId == pageCoordinate.Item.ItemId) throw new ArgumentException("The created leaf must differ from the page.", nameof(datasource));
            // The page may also be the parent, but then the two must be equal as whole
            // coordinates, not merely share the item id.
            if (pageCoordinate.Item.ItemId == creation.Parent.Item.ItemId && !pageCoordinate.Equals(creation.Parent)) throw new ArgumentException("When the page is the parent, both coordinates must be exact.", nameof(datasource));
            // A null layout is rejected only after every other check, and the layout passes
            // through CopyLayout both here and on every read of Layout, so the field itself is
            // never handed out.
            _layout = LayoutDocumentCopies.CopyLayout(layout ?? throw new ArgumentNullException(nameof(layout)));
        }
        public ContentEditCoordinate PageCoordinate { get; }
        /// <summary>
        /// Each read calls CopyLayout again rather than returning the stored field.
        /// </summary>
        public LayoutDocument Layout => LayoutDocumentCopies.CopyLayout(_layout);
        public string ExpectedPageRevision { get; }
        public ContentLayoutLeafCreateParticipant Datasource { get; }
    }

    /// <summary>The parent revision validated for the creation.</summary>
    public sealed class ContentLayoutLeafCreateParentValidation
    {
        public ContentLayoutLeafCreateParentValidation(ContentEditCoordinate coordinate, string validatedRevision)
        {
            Coordinate = coordinate ?? throw new ArgumentNullException(nameof(coordinate));
            if (string.IsNullOrWhiteSpace(validatedRevision)) throw new ContentRevisionRequiredException();
            ValidatedRevision = validatedRevision;
        }
        public ContentEditCoordinate Coordinate { get; }
        public string ValidatedRevision { get; }
    }

    public sealed class ContentLayoutLeafCreateResult
    {
        public ContentLayoutLeafCreateResult(ContentConditionalWriteReceipt pageReceipt, ContentCreationReceipt creationReceipt, ContentLayoutLeafCreateParentValidation parentValidation, Guid templateId, string name, ContentWriteGuarantee guarantee)
        {
            PageReceipt = pageReceipt ?? throw new ArgumentNullException(nameof(pageReceipt));
            // A receipt marked deleted, or one without a non-blank revision, is refused, because
            // the page must survive the write and yield a token for the next one.
            if (pageReceipt.Deleted || string.IsNullOrWhiteSpace(pageReceipt.Revision)) throw new ArgumentException("The surviving page requires its committed reusable revision.", nameof(pageReceipt));
            CreationReceipt = creationReceipt ?? throw new ArgumentNullException(nameof(creationReceipt));
            ParentValidation = parentValidation ?? throw new ArgumentNullException(nameof(parentValidation));
            // The validated parent must be the same coordinate the creation receipt names as its
            // parent.
            if (!parentValidation.Coordinate.Equals(creationReceipt.ParentCoordinate)) throw new ArgumentException("The parent validation must match the creation receipt.", nameof(parentValidation));
            // Guid.Empty is refused, so the template id must be a real identity.
            if (templateId == Guid.Empty) throw new ArgumentException("The provider-issued template identity is required.", nameof(templateId));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("The provider-issued item name is required.", nameof(name));
            // The guarantee is stored only after ContentWriteGuarantees.RequireKnown accepts it.
            TemplateId = templateId; Name = name; Guarantee = ContentWriteGuarantees.RequireKnown(guarantee);
        }
        public ContentConditionalWriteReceipt PageReceipt { get; }
        public ContentCreationReceipt CreationReceipt { get; }
        public ContentLayoutLeafCreateParentValidation ParentValidation { get; }
        public Guid TemplateId { get; }
        public string Name { get; }
        public ContentWriteGuarantee Guarantee { get; }
    }

    /// <summary>Terminal refusal.</summary>
    public sealed class ContentLayoutLeafCreateRefusal
    {
        public ContentLayoutLeafCreateRefusal(ContentOperationRefusalReason reason, string message)
        {
            // Null, empty or whitespace messages throw; the reason value itself is not checked.
            if (string.IsNullOrWhiteSpace(message)) throw new ArgumentException("A refusal explanation is required.", nameof(message));
            Reason = reason; Message = message;
        }
        public ContentOperationRefusalReason Reason { get; }
        public string Message { get; }
    }

    /// <summary>Individually inspectable recovery evidence.</summary>
    public sealed class ContentLayoutLeafCreatePartialEvidence
    {
        public ContentLayoutLeafCreatePartialEvidence(string reason, ContentCreationPartialEvidence? creationEvidence = null, ContentConditionalWriteReceipt? pageReceipt = null)
        {
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("An uncertainty explanation is required.", nameof(reason));
            // Only the reason is checked; either receipt may be null and the two are not compared
            // with each other.
            Reason = reason; CreationEvidence = creationEvidence; PageReceipt = pageReceipt;
        }
        public string Reason { get; }
        public ContentCreationPartialEvidence? CreationEvidence { get; }
        public ContentConditionalWriteReceipt? PageReceipt { get; }
    }
}

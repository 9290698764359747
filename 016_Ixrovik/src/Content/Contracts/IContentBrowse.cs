/*
 * Declares the read side of a content store. It describes, resolves and pages through items, their
 * locales, versions, ancestors and roots, follows references both ways, reads field values and
 * related facts, and prefetches sets of references. Paged calls are async and take a page request
 * plus an optional cancellation token. Single-item reads are synchronous.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Content.Contracts;

using Ixrovik.Security;

/// <summary>Every reference this returns belongs to the store it was asked about.</summary>
public interface IContentBrowse
{
    ContentStub Describe(ContentRef reference);
    /// <summary>Hierarchy children, one page at a time.</summary>
    Task<ContentPage<ContentStub>> ChildrenAsync(ContentRef parent, ContentPageRequest page, CancellationToken cancellationToken = default);
    /// <summary>
    /// Resolve and ResolvePath take the same store, path and locale; the first returns a bare
    /// ContentRef, the second a ContentPathAnswer.
    /// </summary>
    ContentRef Resolve(string store, string path, string locale);
    ContentPathAnswer ResolvePath(string store, string path, string locale);
    /// <summary>
    /// Locales can be asked for by reference or by store name and item Guid.
    /// </summary>
    IReadOnlyList<string> LocalesOf(ContentRef reference);
    IReadOnlyList<string> LocalesOf(string store, System.Guid item);
    IReadOnlyList<ContentVersion> VersionsOf(ContentRef reference, string locale);
    ContentStub Parent(ContentRef reference);
    IReadOnlyList<ContentStub> Ancestors(ContentRef reference);
    /// <summary>The store's own roots, in the order its engine supplies.</summary>
    Task<ContentPage<ContentBrowseRoot>> RootsAsync(
        string store, ContentPageRequest page, CancellationToken cancellationToken = default);
    Task<ContentPage<ContentStub>> RootChildrenAsync(
        ContentRef root, ContentPageRequest page, CancellationToken cancellationToken = default);

    /// <summary>The items whose references currently point at this one.</summary>
    Task<ContentLinkAnswer> ReferrersAnswerAsync(
        ContentRef reference, ContentLinkPageRequest page, CancellationToken cancellationToken = default);
    /// <summary>The references this item's own content makes.</summary>
    Task<ContentLinkAnswer> ReferencesAnswerAsync(
        ContentRef reference, ContentLinkPageRequest page, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lookup options are paged per context item and source string.
    /// </summary>
    Task<ContentPage<ContentStub>> LookupOptionsAsync(
        ContentRef context, string source, ContentPageRequest page, CancellationToken cancellationToken = default);

    /// <summary>One value read, general over field type.</summary>
    FieldValue FieldValueOf(ContentRef reference, string fieldName);
    ContentPresentation PresentationOf(ContentRef reference);
    PublishingRestrictions PublishingRestrictionsOf(ContentRef reference);
    /// <summary>One value by field id.</summary>
    FieldValue FieldValueById(ContentRef reference, System.Guid fieldId);
    IReadOnlyList<ContentBrowseInsertOption> InsertOptionsOf(ContentRef parent);
    IReadOnlyList<FieldValue> FieldsOf(ContentRef reference);
    ContentWorkflowState WorkflowOf(ContentRef reference);
    ContentRef SourceOf(ContentRef reference);
    /// <summary>
    /// Overload of FieldsOf that also takes a ContentFieldListing.
    /// </summary>
    IReadOnlyList<FieldValue> FieldsOf(ContentRef reference, ContentFieldListing listing);
    ContentRef PublishingOwnerOf(ContentRef reference);

    /// <summary>
    /// ResolveReference turns a reference value plus locale into a ContentRef; ReferenceOf goes the
    /// other way for a chosen ContentReferenceKind.
    /// </summary>
    ContentRef ResolveReference(ContentReferenceValue reference, string locale);
    ContentReferenceValue ReferenceOf(ContentRef reference, ContentReferenceKind kind);
    ContentLock LockOf(ContentRef reference);
    /// <summary>
    /// Only the references collection is required; itemsOnly and presenceOnly default to null, and
    /// all three go in one call.
    /// </summary>
    Task PrefetchAsync(
        IReadOnlyCollection<ContentRef> references,
        IReadOnlyCollection<ContentRef> itemsOnly = null,
        IReadOnlyCollection<ContentRef> presenceOnly = null,
        CancellationToken cancellationToken = default);
}

/*
 * Wraps each face of a content backend, and the extension services that sit beside it, in
 * decorators that take a lease from one shared MountGenerationLeases object before they call the
 * inner object. Bind builds a new ContentBackend whose faces are leased wrappers, and
 * BindExtensions maps a list of extension services to wrapped equivalents. A read call holds the
 * disposable from leases.Read() until the inner call, including any awaited task, has finished. A
 * write takes a MountWriteLease from leases.Write(), hands the inner outcome to lease.Answer, and
 * releases the lease when the using scope ends. Every wrapper built from the same leases object
 * sees the same generation state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// The mount's public faces, wrapped at the mount boundary. This covers the editable content,
/// access, undo, publishing, composition, browse, type, mutation, export, media and validation
/// faces, and each registered extension's entry points. Reads run under the generation read lease.
/// Writes run under a <see cref="MountWriteLease"/>, so a switch waits or fails and a flush never
/// races a mid-flight write.
/// </summary>
public static class MountLeasedFaces
{
    /// <summary>
    /// Returns a new backend instead of altering the given one. Identity and capabilities are
    /// copied as they are, and the editable and access faces are always wrapped. Each optional face
    /// that is null stays null, so a caller can still tell that the backend lacks it. The editable
    /// wrapper gets the whole backend rather than just its Editable face, because its declaration
    /// members read the backend's own declared values first.
    /// </summary>
    public static ContentBackend Bind(ContentBackend backend, MountGenerationLeases leases)
    {
        // Both checks run before any wrapper is built, so a null argument throws
        // ArgumentNullException here instead of failing later at the first leased call.
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(leases);

        // Composition goes through LeasedContentComposition.Over instead of a constructor, so a
        // composition that also implements the duplication extension keeps that interface on its
        // wrapper.
        return new ContentBackend(
            backendId: backend.BackendId,
            storeId: backend.StoreId,
            capabilities: backend.Capabilities,
            editable: new LeasedEditableContent(leases, backend),
            access: new LeasedContentAccess(leases, backend.Access),
            undo: backend.Undo is null ? null : new LeasedContentUndo(leases, backend.Undo),
            publishing: backend.Publishing is null
                ? null
                : new LeasedContentPublishing(leases, backend.Publishing),
            composition: backend.Composition is null
                ? null
                : LeasedContentComposition.Over(leases, backend.Composition),
            browse: backend.Browse is null ? null : new LeasedContentBrowse(leases, backend.Browse),
            types: backend.Types is null ? null : new LeasedContentTypes(leases, backend.Types),
            mutations: backend.Mutations is null ? null : new LeasedContentMutations(leases, backend.Mutations),
            export: backend.Export is null ? null : new LeasedContentExport(leases, backend.Export),
            media: backend.Media is null ? null : new LeasedContentMedia(leases, backend.Media),
            validation: backend.Validation is null ? null : new LeasedContentValidation(leases, backend.Validation));
    }
    /// <summary>
    /// Maps each extension service to a leased wrapper when it implements one of the four known
    /// extension interfaces, and passes every other service through as the same object. ToArray
    /// materialises the result, so the wrappers are built once, here, and the returned list keeps
    /// the input's order and length. An empty input gives an empty array.
    /// </summary>
    public static IReadOnlyList<object> BindExtensions(IEnumerable<object> services, MountGenerationLeases leases)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(leases);

        // Arms are tried in order and only the first match applies. The already-wrapped arm comes
        // first because each wrapper also implements its extension interface and would otherwise
        // be wrapped again. An object that implements several extension interfaces is wrapped only
        // as the first one it matches, so the returned wrapper exposes only that interface.
        return services.Select<object, object>(service => service switch
        {
            // An extension that is already wrapped is not wrapped a second time.
            LeasedEntryQuery or LeasedDeletionUndo or LeasedVersionHistory or LeasedRichTextProfile => service,
            Ixrovik.Extensions.Query.IEntryQueryExtension query => new LeasedEntryQuery(leases, query),
            Ixrovik.Extensions.Structure.IDeletionUndoExtension undo => new LeasedDeletionUndo(leases, undo),
            Ixrovik.Extensions.Revisions.IVersionHistoryExtension versions => new LeasedVersionHistory(leases, versions),
            Ixrovik.Extensions.RichText.IRichTextProfileExtension profile => new LeasedRichTextProfile(leases, profile),
            _ => service,
        }).ToArray();
    }

    /// <summary>Browse reads at the mount's declared-content face.</summary>
    private sealed class LeasedContentBrowse(MountGenerationLeases leases, IContentBrowse inner)
        : IContentBrowse
    {
        /// <summary>
        /// Every member here has one shape: take a read lease, call the same member on the inner
        /// browse face with the same arguments, and release the lease when the method returns. A
        /// lease that is refused or waiting therefore stops the call before the inner face is
        /// touched.
        /// </summary>
        public ContentStub Describe(ContentRef reference) { using var _ = leases.Read(); return inner.Describe(reference); }
        public ContentRef Resolve(string store, string path, string locale) { using var _ = leases.Read(); return inner.Resolve(store, path, locale); }
        public ContentPathAnswer ResolvePath(string store, string path, string locale) { using var _ = leases.Read(); return inner.ResolvePath(store, path, locale); }
        public IReadOnlyList<string> LocalesOf(ContentRef reference) { using var _ = leases.Read(); return inner.LocalesOf(reference); }
        public IReadOnlyList<ContentVersion> VersionsOf(ContentRef reference, string locale) { using var _ = leases.Read(); return inner.VersionsOf(reference, locale); }
        public ContentStub Parent(ContentRef reference) { using var _ = leases.Read(); return inner.Parent(reference); }
        public IReadOnlyList<ContentStub> Ancestors(ContentRef reference) { using var _ = leases.Read(); return inner.Ancestors(reference); }
        public IReadOnlyList<string> LocalesOf(string store, Guid item) { using var _ = leases.Read(); return inner.LocalesOf(store, item); }
        public FieldValue FieldValueOf(ContentRef reference, string fieldName) { using var _ = leases.Read(); return inner.FieldValueOf(reference, fieldName); }
        public FieldValue FieldValueById(ContentRef reference, Guid fieldId) { using var _ = leases.Read(); return inner.FieldValueById(reference, fieldId); }
        public ContentPresentation PresentationOf(ContentRef reference) { using var _ = leases.Read(); return inner.PresentationOf(reference); }
        public PublishingRestrictions PublishingRestrictionsOf(ContentRef reference) { using var _ = leases.Read(); return inner.PublishingRestrictionsOf(reference); }
        public IReadOnlyList<ContentBrowseInsertOption> InsertOptionsOf(ContentRef parent) { using var _ = leases.Read(); return inner.InsertOptionsOf(parent); }
        public IReadOnlyList<FieldValue> FieldsOf(ContentRef reference) { using var _ = leases.Read(); return inner.FieldsOf(reference); }
        public ContentWorkflowState WorkflowOf(ContentRef reference) { using var _ = leases.Read(); return inner.WorkflowOf(reference); }
        public ContentRef SourceOf(ContentRef reference) { using var _ = leases.Read(); return inner.SourceOf(reference); }
        public IReadOnlyList<FieldValue> FieldsOf(ContentRef reference, ContentFieldListing listing) { using var _ = leases.Read(); return inner.FieldsOf(reference, listing); }
        public ContentRef PublishingOwnerOf(ContentRef reference) { using var _ = leases.Read(); return inner.PublishingOwnerOf(reference); }
        public ContentRef ResolveReference(ContentReferenceValue reference, string locale) { using var _ = leases.Read(); return inner.ResolveReference(reference, locale); }
        public ContentReferenceValue ReferenceOf(ContentRef reference, ContentReferenceKind kind) { using var _ = leases.Read(); return inner.ReferenceOf(reference, kind); }
        public ContentLock LockOf(ContentRef reference) { using var _ = leases.Read(); return inner.LockOf(reference); }
        /// <summary>
        /// In the async members the using declaration spans the await, so the read lease stays held
        /// until the inner task completes, not just until it starts. ConfigureAwait(false) means
        /// the continuation that disposes the lease may run on any thread.
        /// </summary>
        public async Task<ContentLinkAnswer> ReferrersAnswerAsync(ContentRef reference, ContentLinkPageRequest page, CancellationToken cancellationToken = default)
        { using var _ = leases.Read(); return await inner.ReferrersAnswerAsync(reference, page, cancellationToken).ConfigureAwait(false); }
        public async Task<ContentLinkAnswer> ReferencesAnswerAsync(ContentRef reference, ContentLinkPageRequest page, CancellationToken cancellationToken = default)
        { using var _ = leases.Read(); return await inner.ReferencesAnswerAsync(reference, page, cancellationToken).ConfigureAwait(false); }
        public async Task<ContentPage<ContentStub>> ChildrenAsync(ContentRef parent, ContentPageRequest page, CancellationToken cancellationToken = default)
        { using var _ = leases.Read(); return await inner.ChildrenAsync(parent, page, cancellationToken).ConfigureAwait(false); }
        public async Task<ContentPage<ContentStub>> RootChildrenAsync(ContentRef root, ContentPageRequest page, CancellationToken cancellationToken = default)
        { using var _ = leases.Read(); return await inner.RootChildrenAsync(root, page, cancellationToken).ConfigureAwait(false); }
        public async Task<ContentPage<ContentBrowseRoot>> RootsAsync(string store, ContentPageRequest page, CancellationToken cancellationToken = default)
        { using var _ = leases.Read(); return await inner.RootsAsync(store, page, cancellationToken).ConfigureAwait(false); }
        public async Task<ContentPage<ContentStub>> LookupOptionsAsync(ContentRef context, string source, ContentPageRequest page, CancellationToken cancellationToken = default)
        { using var _ = leases.Read(); return await inner.LookupOptionsAsync(context, source, page, cancellationToken).ConfigureAwait(false); }
        /// <summary>
        /// PrefetchAsync returns no value but still holds the read lease for the whole prefetch.
        /// The two optional collections are forwarded as given, null included.
        /// </summary>
        public async Task PrefetchAsync(IReadOnlyCollection<ContentRef> references, IReadOnlyCollection<ContentRef>? itemsOnly = null, IReadOnlyCollection<ContentRef>? presenceOnly = null, CancellationToken cancellationToken = default)
        { using var _ = leases.Read(); await inner.PrefetchAsync(references, itemsOnly, presenceOnly, cancellationToken).ConfigureAwait(false); }
    }

    /// <summary>
    /// The mount's editable face, wrapped. Loads run under the generation read lease. Saves run
    /// under a write lease, and each save's outcome is answered through that lease. The
    /// declaration members defer to the editable body's own declaration wherever the backend
    /// states none.
    /// </summary>
    private sealed class LeasedEditableContent(MountGenerationLeases leases, ContentBackend inner)
        : IEditableContent, IContentBackendDeclaration
    {
        /// <summary>
        /// Evaluated on each access, so the fallbacks below follow whatever Editable the backend
        /// currently holds. It is null when the editable body does not implement
        /// IContentBackendDeclaration, and each fallback then goes to its fixed default.
        /// </summary>
        private IContentBackendDeclaration? Declared => inner.Editable as IContentBackendDeclaration;

        /// <summary>
        /// Identity and capabilities come from the backend, not from the editable body, and are
        /// read without a lease.
        /// </summary>
        public string BackendId => inner.BackendId;
        public StoreOperationCapabilities Capabilities => inner.Capabilities;

        // The version helpers delegate straight to the inner body, without a generation lease.
        public VersionSelector SelectorForPersistedVersion(int persistedVersion)
            => inner.Editable.SelectorForPersistedVersion(persistedVersion);

        public int PersistedVersionOf(VersionSelector selector)
            => inner.Editable.PersistedVersionOf(selector);

        // The backend's own declaration wins. Whatever it leaves unstated falls back to the
        // editable body's declaration, and after that to fixed defaults.
        public string DefaultLocale => inner.DefaultLocale ?? Declared?.DefaultLocale ?? "en-US";
        /// <summary>
        /// An empty backend list counts as unstated. A backend that declares zero locales therefore
        /// falls back to the editable body's list, and to an empty array when that is absent too.
        /// </summary>
        public IReadOnlyList<ContentStoreLocale> Locales =>
            inner.Locales.Count > 0 ? inner.Locales : Declared?.Locales ?? Array.Empty<ContentStoreLocale>();
        public string? NativeName => inner.NativeName ?? Declared?.NativeName;
        /// <summary>
        /// Falls back to Versioned when neither the backend nor the editable body states a
        /// versioning mode.
        /// </summary>
        public ContentVersioning Versioning => inner.Versioning ?? Declared?.Versioning ?? ContentVersioning.Versioned;
        /// <summary>
        /// Either side saying true is enough. A true on the backend wins outright, and a false on
        /// the backend still gives true when the editable body declares true.
        /// </summary>
        public bool ChangesCoverLocalWrites => inner.ChangesCoverLocalWrites || (Declared?.ChangesCoverLocalWrites ?? false);
        /// <summary>
        /// Collapses to two outcomes: Local when either declaration says Local, and None otherwise,
        /// so any other reach stated by either side is answered as None. For example, a backend
        /// stating None and a body stating Local gives Local.
        /// </summary>
        public ContentListingReach ListingReach =>
            inner.ListingReach is ContentListingReach.Local
            || Declared?.ListingReach is ContentListingReach.Local
                ? ContentListingReach.Local
                : ContentListingReach.None;
        /// <summary>
        /// None on the backend counts as unstated and defers to the body's layouts, with None again
        /// when the body declares none. Any other backend value wins, whatever the body states.
        /// </summary>
        public ContentPageLayouts PageLayouts => inner.PageLayouts is ContentPageLayouts.None
            ? Declared?.PageLayouts ?? ContentPageLayouts.None : inner.PageLayouts;
        /// <summary>
        /// Native on the backend counts as unstated and defers to the body's order, with Native
        /// again when the body declares none. Any other backend order is returned unchanged.
        /// </summary>
        public ContentChildOrder ChildOrder => inner.ChildOrder is ContentChildOrder.Native
            ? Declared?.ChildOrder ?? ContentChildOrder.Native : inner.ChildOrder;

        /// <summary>
        /// Both load overloads keep the read lease until the awaited load has completed, so a
        /// switch cannot proceed while a load is in flight.
        /// </summary>
        public async Task<EditingView> LoadForEditingAsync(
            ContentRef reference,
            CancellationToken cancellationToken = default)
        {
            using var _ = leases.Read();
            return await inner.Editable.LoadForEditingAsync(reference, cancellationToken).ConfigureAwait(false);
        }

        public async Task<EditingView> LoadForEditingAsync(
            ContentRef reference,
            EditingViewOptions options,
            CancellationToken cancellationToken = default)
        {
            using var _ = leases.Read();
            return await inner.Editable.LoadForEditingAsync(reference, options, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The write lease is taken before the inner save starts, so a refusal thrown from
        /// leases.Write() means the save never runs. If the inner save throws, Answer is skipped
        /// and the using declaration still disposes the lease.
        /// </summary>
        public async Task<MutationOutcome> SaveAsync(
            ContentRef reference,
            FieldPatch patch,
            RevisionToken expected,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            // The caller receives whatever lease.Answer returns for the save's outcome, not the
            // raw outcome.
            return lease.Answer(await inner.Editable.SaveAsync(reference, patch, expected, cancellationToken)
                .ConfigureAwait(false));
        }
    }
    /// <summary>
    /// The by-type query extension, with a read lease held for each call.
    /// </summary>
    private sealed class LeasedEntryQuery(
        MountGenerationLeases leases,
        Ixrovik.Extensions.Query.IEntryQueryExtension inner)
        : Ixrovik.Extensions.Query.IEntryQueryExtension
    {
        /// <summary>
        /// Read without a lease, unlike the three query members below.
        /// </summary>
        public bool ListsPaths => inner.ListsPaths;

        public bool Serves(Guid scopeId) { using var _ = leases.Read(); return inner.Serves(scopeId); }

        public ContentQueryTypesResult TypesBelow(Guid scopeId) { using var _ = leases.Read(); return inner.TypesBelow(scopeId); }

        /// <summary>
        /// The lease is held across the whole awaited query, until the inner extension's task
        /// completes.
        /// </summary>
        public async Task<ContentQueryResult> EntriesAsync(ContentQueryRequest request, CancellationToken cancellationToken = default)
        {
            using var _ = leases.Read();
            return await inner.EntriesAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The version-history extension. Each read holds a read lease and each restore holds a write
    /// lease. If a lease is refused, the call answers with the refusal instead of faulting.
    /// </summary>
    private sealed class LeasedVersionHistory(
        MountGenerationLeases leases,
        Ixrovik.Extensions.Revisions.IVersionHistoryExtension inner)
        : Ixrovik.Extensions.Revisions.IVersionHistoryExtension
    {
        /// <summary>
        /// Unlike most wrappers here, this one turns a refusal into a result. The argument checks
        /// run first and throw as usual. A refused read lease then becomes a page carrying the
        /// refusal, and only a granted lease reaches the inner extension.
        /// </summary>
        public async Task<Ixrovik.Extensions.Revisions.VersionHistoryPage> ListAsync(
            ContentRef item,
            ActingSubject person,
            int page,
            int pageSize,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(item);
            ArgumentNullException.ThrowIfNull(person);
            // The page check runs before the lease is requested, so its outcome does not depend on
            // the mount's state.
            Ixrovik.Extensions.Revisions.VersionHistoryPage.CheckPage(page, pageSize);
            // Declared outside the try so the lease can be disposed after the catch; only
            // ContentOperationRefusedException is caught, and any other failure from Read
            // propagates to the caller.
            IDisposable? lease;
            try { lease = leases.Read(); }
            catch (ContentOperationRefusedException refused) { return new Ixrovik.Extensions.Revisions.VersionHistoryPage(RefusalOf(refused)); }
            // Disposed when ListAsync returns, after the inner listing has completed.
            using var _ = lease;
            return await inner.ListAsync(item, person, page, pageSize, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Ixrovik.Extensions.Revisions.VersionHistoryValues> ReadAsync(
            ContentRef item,
            string versionId,
            ActingSubject person,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(item);
            ArgumentNullException.ThrowIfNull(person);
            // A null, empty or whitespace-only version id throws before any lease is requested, so
            // it is never reported as a refusal.
            if (string.IsNullOrWhiteSpace(versionId)) { throw new ArgumentException("Name a version.", nameof(versionId)); }
            IDisposable? lease;
            try { lease = leases.Read(); }
            catch (ContentOperationRefusedException refused) { return new Ixrovik.Extensions.Revisions.VersionHistoryValues(versionId, RefusalOf(refused)); }
            using var _ = lease;
            return await inner.ReadAsync(item, versionId, person, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A restore is a write, so it takes the write lease. A refusal becomes a rejected
        /// MutationOutcome inside the restore result, not a history refusal, because the result
        /// type carries a MutationOutcome.
        /// </summary>
        public async Task<Ixrovik.Extensions.Revisions.VersionRestoreResult> RestoreAsync(
            ContentRef item,
            string versionId,
            RevisionToken expectedRevision,
            ActingSubject person,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(item);
            ArgumentNullException.ThrowIfNull(person);
            ArgumentNullException.ThrowIfNull(expectedRevision);
            if (string.IsNullOrWhiteSpace(versionId)) { throw new ArgumentException("Name a version.", nameof(versionId)); }
            MountWriteLease lease;
            try { lease = leases.Write(); }
            catch (ContentOperationRefusedException refused)
            {
                // NotPermitted maps to an Authorization rejection and every other refusal reason
                // maps to Applicability; the exception message is kept as the rejection text.
                return new Ixrovik.Extensions.Revisions.VersionRestoreResult(new MutationOutcome.Rejected(
                    refused.Reason == ContentOperationRefusalReason.NotPermitted
                        ? MutationOutcome.RejectionKind.Authorization
                        : MutationOutcome.RejectionKind.Applicability,
                    refused.Message));
            }
            // The block form releases the lease only after Answer has seen the outcome and the
            // result is ready to return.
            using (lease)
            {
                var result = await inner.RestoreAsync(item, versionId, expectedRevision, person, cancellationToken).ConfigureAwait(false);
                // Answer is given the outcome, but its return value is not used; the caller
                // receives the inner result object itself.
                lease.Answer(result.Outcome);
                return result;
            }
        }

        /// <summary>
        /// Shared by ListAsync and ReadAsync. NotPermitted becomes Unauthorized, every other reason
        /// becomes Unavailable, and the refusal message is kept.
        /// </summary>
        private static Ixrovik.Extensions.Revisions.VersionHistoryRefusal RefusalOf(ContentOperationRefusedException refused) =>
            new(
                refused.Reason == ContentOperationRefusalReason.NotPermitted
                    ? Ixrovik.Extensions.Revisions.VersionHistoryRefusalReason.Unauthorized
                    : Ixrovik.Extensions.Revisions.VersionHistoryRefusalReason.Unavailable,
                refused.Message);
    }

    /// <summary>
    /// The rich-text profile extension, with a read lease held for each answer. If the lease is
    /// refused, the answer is no profile.
    /// </summary>
    private sealed class LeasedRichTextProfile(
        MountGenerationLeases leases,
        Ixrovik.Extensions.RichText.IRichTextProfileExtension inner)
        : Ixrovik.Extensions.RichText.IRichTextProfileExtension
    {
        /// <summary>
        /// A caller cannot tell a refused lease from a field that has no profile, since both answer
        /// null. Exceptions other than a refusal still propagate.
        /// </summary>
        public Ixrovik.Extensions.RichText.RichTextToolbarProfile? ProfileOf(ContentRef source, Guid field)
        {
            IDisposable? lease;
            try { lease = leases.Read(); }
            catch (ContentOperationRefusedException) { return null; }
            using var _ = lease;
            return inner.ProfileOf(source, field);
        }
    }

    /// <summary>
    /// The deletion-undo extension, with a read lease held for each notice.
    /// </summary>
    private sealed class LeasedDeletionUndo(
        MountGenerationLeases leases,
        Ixrovik.Extensions.Structure.IDeletionUndoExtension inner)
        : Ixrovik.Extensions.Structure.IDeletionUndoExtension
    {
        /// <summary>
        /// There is no refusal handling here, unlike the version-history wrapper, so a refused read
        /// lease throws to the caller instead of answering with no notice.
        /// </summary>
        public async Task<string?> UndoNoticeAsync(ContentRef target, CancellationToken cancellationToken = default)
        {
            using var _ = leases.Read();
            return await inner.UndoNoticeAsync(target, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The mount's access face, wrapped. Every question runs under a read lease. A question that
    /// names no subject is refused outright while the mount holds a person refusal. A question
    /// that names a subject runs under the admitting-persons lease.
    /// </summary>
    private sealed class LeasedContentAccess(MountGenerationLeases leases, IContentAccess inner)
        : IContentAccess
    {
        /// <summary>
        /// All eleven questions route through Ask with a closure over their own arguments, so the
        /// lease rule lives in one place. Both MayWriteLocale overloads and both MayReadLocale
        /// overloads get the same treatment.
        /// </summary>
        public bool MayRead(ContentRef reference, Ixrovik.Security.ContentSubject? subject = null)
            => Ask(subject, () => inner.MayRead(reference, subject));
        public bool MayEdit(ContentRef reference, Ixrovik.Security.ContentSubject? subject = null)
            => Ask(subject, () => inner.MayEdit(reference, subject));
        public bool MayWriteLocale(string storeId, string locale, Ixrovik.Security.ContentSubject? subject = null)
            => Ask(subject, () => inner.MayWriteLocale(storeId, locale, subject));
        public bool MayReadLocale(string storeId, string locale, Ixrovik.Security.ContentSubject? subject = null)
            => Ask(subject, () => inner.MayReadLocale(storeId, locale, subject));
        public bool MayCreate(ContentRef parent, string? typeKey = null, Ixrovik.Security.ContentSubject? subject = null)
            => Ask(subject, () => inner.MayCreate(parent, typeKey, subject));
        public bool MayWriteInWorkflow(ContentRef reference, Ixrovik.Security.ContentSubject? subject = null)
            => Ask(subject, () => inner.MayWriteInWorkflow(reference, subject));
        public bool MayLock(ContentRef reference, Ixrovik.Security.ContentSubject? subject = null)
            => Ask(subject, () => inner.MayLock(reference, subject));
        public bool MayDelete(ContentRef reference, Ixrovik.Security.ContentSubject? subject = null)
            => Ask(subject, () => inner.MayDelete(reference, subject));
        public bool MayRename(ContentRef reference, Ixrovik.Security.ContentSubject? subject = null)
            => Ask(subject, () => inner.MayRename(reference, subject));
        public bool MayWriteLocale(ContentRef reference, Ixrovik.Security.ContentSubject? subject = null)
            => Ask(subject, () => inner.MayWriteLocale(reference, subject));
        public bool MayReadLocale(ContentRef reference, Ixrovik.Security.ContentSubject? subject = null)
            => Ask(subject, () => inner.MayReadLocale(reference, subject));

        /// <summary>
        /// The refusal check comes before any lease is taken, so a question with no subject answers
        /// false at once, without waiting on the lease or failing it. A question with a subject
        /// takes its lease from leases.AdmittingPersons instead of the plain read lease.
        /// </summary>
        private bool Ask(Ixrovik.Security.ContentSubject? subject, Func<bool> question)
        {
            if (subject is null && leases.PersonRefusal is not null)
            {
                return false;
            }
            // The question runs inside whichever lease was chosen, and that lease is disposed as
            // soon as Ask returns.
            using var _ = subject is null ? leases.Read() : leases.AdmittingPersons.Read();
            return question();
        }
    }

    /// <summary>
    /// The mount's type-vocabulary face, wrapped under read leases, so a switch waits or fails
    /// while a type read is in flight.
    /// </summary>
    private sealed class LeasedContentTypes(MountGenerationLeases leases, IContentTypes inner)
        : IContentTypes
    {
        /// <summary>
        /// Each member takes the read lease, forwards its arguments unchanged and releases the
        /// lease on return. None of them awaits, so the lease covers only the synchronous inner
        /// call.
        /// </summary>
        public ContentTypeView DescribeTypeOf(ContentRef reference) { using var _ = leases.Read(); return inner.DescribeTypeOf(reference); }
        public ContentTypeView DescribeType(string storeId, string typeKey) { using var _ = leases.Read(); return inner.DescribeType(storeId, typeKey); }
        public IReadOnlyList<ContentTypeOption> CreatableUnder(ContentRef parent) { using var _ = leases.Read(); return inner.CreatableUnder(parent); }
        public string TypeKeyOf(string storeId, Guid nativeTypeId) { using var _ = leases.Read(); return inner.TypeKeyOf(storeId, nativeTypeId); }
        public bool DescendsFrom(string storeId, string typeKey, string baseTypeKey) { using var _ = leases.Read(); return inner.DescendsFrom(storeId, typeKey, baseTypeKey); }
        public bool IsOfWellKnownType(string storeId, string typeKey, ContentWellKnownType wellKnown) { using var _ = leases.Read(); return inner.IsOfWellKnownType(storeId, typeKey, wellKnown); }
    }

    /// <summary>
    /// Validation only reads, so even a check of a pending, unsaved patch runs under the read lease
    /// and never takes a write lease.
    /// </summary>
    private sealed class LeasedContentValidation(MountGenerationLeases leases, IContentValidation inner)
        : IContentValidation
    {
        public async Task<ContentValidationAnswer> ValidateAsync(
            ContentRef reference,
            ContentValidationMoment moment,
            FieldPatch? pending = null,
            CancellationToken cancellationToken = default)
        {
            // The lease spans the awaited validation, and pending is forwarded exactly as given.
            using var _ = leases.Read();
            return await inner.ValidateAsync(reference, moment, pending, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The mount's export face. Exports and root archives are read under the generation read lease.
    /// </summary>
    private sealed class LeasedContentExport(
        MountGenerationLeases leases,
        IContentExport inner)
        : IContentExport
    {
        /// <summary>
        /// Both members keep the read lease until the awaited export or archive has finished
        /// producing its item or backup.
        /// </summary>
        public async Task<ContentExportItem> ExportAsync(ContentRef reference, CancellationToken cancellationToken = default)
        { using var _ = leases.Read(); return await inner.ExportAsync(reference, cancellationToken).ConfigureAwait(false); }

        public async Task<ContentRootBackup> ArchiveRootAsync(ContentRef reference, CancellationToken cancellationToken = default)
        { using var _ = leases.Read(); return await inner.ArchiveRootAsync(reference, cancellationToken).ConfigureAwait(false); }
    }
    /// <summary>
    /// ProposeName and CopiesMadeBy forward straight to the inner face without any lease, while
    /// every Task-returning mutation goes through Write.
    /// </summary>
    private sealed class LeasedContentMutations(
        MountGenerationLeases leases,
        IContentMutations inner)
        : IContentMutations
    {
        public string ProposeName(string requestedName) => inner.ProposeName(requestedName);
        public IReadOnlyList<ContentCopyIdentity> CopiesMadeBy(MutationReceipt receipt) => inner.CopiesMadeBy(receipt);

        /// <summary>
        /// Each lambda receives the token that Write passes in, which is the caller's own
        /// cancellationToken, so cancellation reaches the inner mutation unchanged.
        /// </summary>
        public Task<MutationOutcome> CreateAsync(ContentCreation request, CancellationToken cancellationToken = default)
            => Write(token => inner.CreateAsync(request, token), cancellationToken);
        public Task<MutationOutcome> CopyAsync(ContentCopy request, CancellationToken cancellationToken = default)
            => Write(token => inner.CopyAsync(request, token), cancellationToken);
        public Task<MutationOutcome> CreateFromBranchAsync(ContentBranchCreation request, CancellationToken cancellationToken = default)
            => Write(token => inner.CreateFromBranchAsync(request, token), cancellationToken);
        public Task<MutationOutcome> MoveAsync(ContentMove request, CancellationToken cancellationToken = default)
            => Write(token => inner.MoveAsync(request, token), cancellationToken);
        public Task<MutationOutcome> RenameAsync(ContentRename request, CancellationToken cancellationToken = default)
            => Write(token => inner.RenameAsync(request, token), cancellationToken);
        public Task<MutationOutcome> DeleteAsync(ContentDeletion request, CancellationToken cancellationToken = default)
            => Write(token => inner.DeleteAsync(request, token), cancellationToken);
        public Task<MutationOutcome> RestoreAsync(ContentRestore request, CancellationToken cancellationToken = default)
            => Write(token => inner.RestoreAsync(request, token), cancellationToken);
        public Task<MutationOutcome> AddVersionAsync(ContentVersionCreation request, CancellationToken cancellationToken = default)
            => Write(token => inner.AddVersionAsync(request, token), cancellationToken);
        public Task<MutationOutcome> MoveToPositionAsync(ContentPositionedMove request, CancellationToken cancellationToken = default)
            => Write(token => inner.MoveToPositionAsync(request, token), cancellationToken);
        public Task<MutationOutcome> RemoveVersionAsync(ContentVersionRemoval request, CancellationToken cancellationToken = default)
            => Write(token => inner.RemoveVersionAsync(request, token), cancellationToken);
        public Task<MutationOutcome> ChangeTypeAsync(ContentTypeChange request, CancellationToken cancellationToken = default)
            => Write(token => inner.ChangeTypeAsync(request, token), cancellationToken);
        public Task<MutationOutcome> LockAsync(ContentRef version, CancellationToken cancellationToken = default)
            => Write(token => inner.LockAsync(version, token), cancellationToken);
        public Task<MutationOutcome> UnlockAsync(ContentRef version, CancellationToken cancellationToken = default)
            => Write(token => inner.UnlockAsync(version, token), cancellationToken);
        public Task<MutationOutcome> ImportAsync(ContentImport request, CancellationToken cancellationToken = default)
            => Write(token => inner.ImportAsync(request, token), cancellationToken);
        public Task<MutationOutcome> SetThumbnailAsync(ContentThumbnailChange request, CancellationToken cancellationToken = default)
            => Write(token => inner.SetThumbnailAsync(request, token), cancellationToken);
        public Task<MutationOutcome> LinkTypeDefaultsAsync(ContentTypeDefaultsLink request, CancellationToken cancellationToken = default)
            => Write(token => inner.LinkTypeDefaultsAsync(request, token), cancellationToken);

        /// <summary>
        /// Takes the write lease before invoking the call, so a refusal throws before the inner
        /// mutation starts. The lease is disposed after Answer has run on the outcome, or after the
        /// inner task faults.
        /// </summary>
        private async Task<MutationOutcome> Write(Func<CancellationToken, Task<MutationOutcome>> call, CancellationToken cancellationToken)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await call(cancellationToken).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// Each replay and undo takes a write lease and passes its result through lease.Answer, the
    /// same way a direct save does.
    /// </summary>
    private sealed class LeasedContentUndo(
        MountGenerationLeases leases,
        IContentUndo inner)
        : IContentUndo
    {
        public async Task<MutationOutcome> ReplayAsync(
            MutationReceipt receipt,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.ReplayAsync(receipt, cancellationToken).ConfigureAwait(false));
        }

        public async Task<MutationOutcome> ReplayLegacyAsync(
            LegacyChange record,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.ReplayLegacyAsync(record, cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// This undo answers with a ContentCreatedGraphUndoOutcome, not a MutationOutcome, so the
        /// Answer call here must accept that type as well.
        /// </summary>
        public async Task<Ixrovik.Content.Contracts.ContentCreatedGraphUndoOutcome> UndoCreatedGraphAsync(
            Ixrovik.Content.ContentCreatedGraphUndoRequest request,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.UndoCreatedGraphAsync(request, cancellationToken).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// Publishing splits by effect. Target and state queries and the schedule listing take the read
    /// lease. Publish, unpublish, archive, unarchive, restriction changes, scheduling and schedule
    /// cancellation take the write lease.
    /// </summary>
    private sealed class LeasedContentPublishing(
        MountGenerationLeases leases,
        IContentPublishing inner)
        : IContentPublishing
    {
        /// <summary>
        /// PublishScopes is forwarded without a lease.
        /// </summary>
        public PublicationScheduleScopes PublishScopes => inner.PublishScopes;
        /// <summary>
        /// TargetsFor and StateOf are synchronous, so each read lease covers only the inner call
        /// and ends when it returns.
        /// </summary>
        public IReadOnlyList<ContentPublishTarget> TargetsFor(ContentRef reference)
        {
            using var _ = leases.Read();
            return inner.TargetsFor(reference);
        }

        public ContentPublishState StateOf(ContentRef reference, ContentPublishTarget target)
        {
            using var _ = leases.Read();
            return inner.StateOf(reference, target);
        }

        public async Task<MutationOutcome> PublishAsync(
            ContentPublishRequest request,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.PublishAsync(request, cancellationToken).ConfigureAwait(false));
        }

        public async Task<MutationOutcome> UnpublishAsync(
            ContentPublishRequest request,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.UnpublishAsync(request, cancellationToken).ConfigureAwait(false));
        }


        /// <summary>
        /// Archive and unarchive take just the item reference, and both count as writes under the
        /// write lease.
        /// </summary>
        public async Task<MutationOutcome> ArchiveAsync(ContentRef item, CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.ArchiveAsync(item, cancellationToken).ConfigureAwait(false));
        }

        public async Task<MutationOutcome> UnarchiveAsync(ContentRef item, CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.UnarchiveAsync(item, cancellationToken).ConfigureAwait(false));
        }

        public async Task<MutationOutcome> SetPublishingRestrictionsAsync(
            ContentPublishingRestrictionsChange request,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.SetPublishingRestrictionsAsync(request, cancellationToken).ConfigureAwait(false));
        }

        public async Task<MutationOutcome> SchedulePublicationAsync(
            ContentPublicationScheduleRequest request,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.SchedulePublicationAsync(request, cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// Listing schedules only reads, so it holds the read lease, unlike the scheduling and
        /// cancellation calls on either side of it.
        /// </summary>
        public async Task<ContentPublicationSchedules> PublicationSchedulesOfAsync(
            ContentRef item,
            CancellationToken cancellationToken = default)
        {
            using var _ = leases.Read();
            return await inner.PublicationSchedulesOfAsync(item, cancellationToken).ConfigureAwait(false);
        }

        public async Task<MutationOutcome> CancelPublicationScheduleAsync(
            ContentRef item,
            string scheduleKey,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.CancelPublicationScheduleAsync(item, scheduleKey, cancellationToken).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// Component composition at the mount. The composition load and the compound-content
    /// preparation run under the generation read lease. Every composition change runs under a
    /// write lease. A composition that also duplicates components is wrapped so that duplication
    /// holds the write lease as well.
    /// </summary>
    private class LeasedContentComposition(MountGenerationLeases leases, IContentComposition inner)
        : IContentComposition
    {
        /// <summary>
        /// Exposes the captured leases to the derived duplicating wrapper, which cannot reach this
        /// class's primary-constructor parameter directly.
        /// </summary>
        protected MountGenerationLeases Leases => leases;

        /// <summary>
        /// Chooses the wrapper by the runtime type of the inner composition. If it also implements
        /// IComponentDuplicationExtension, the returned wrapper implements that interface too and
        /// runs DuplicateAsync under a write lease. Otherwise the plain wrapper is returned and the
        /// duplication interface is not exposed.
        /// </summary>
        internal static IContentComposition Over(MountGenerationLeases leases, IContentComposition inner) =>
            inner is Ixrovik.Extensions.Layout.IComponentDuplicationExtension duplication
                ? new LeasedDuplicatingComposition(leases, inner, duplication)
                : new LeasedContentComposition(leases, inner);

        /// <summary>
        /// Loading a composition only reads, so it holds the read lease until the awaited load
        /// completes.
        /// </summary>
        public async Task<CompositionView> LoadCompositionAsync(
        ContentRef reference,
        CancellationToken cancellationToken = default)
        {
            using var _ = leases.Read();
            return await inner.LoadCompositionAsync(reference, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Each composition change follows the same write pattern: lease first, then the inner
        /// call, then Answer on its outcome before the lease is released.
        /// </summary>
        public async Task<MutationOutcome> AddComponentAsync(
            CompositionAdd request,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.AddComponentAsync(request, cancellationToken).ConfigureAwait(false));
        }

        public async Task<MutationOutcome> RemoveComponentsAsync(
            CompositionRemove request,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.RemoveComponentsAsync(request, cancellationToken).ConfigureAwait(false));
        }

        public async Task<MutationOutcome> MoveComponentAsync(
            CompositionMove request,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.MoveComponentAsync(request, cancellationToken).ConfigureAwait(false));
        }

        public async Task<MutationOutcome> RestoreCompositionAsync(
            CompositionRestore request,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.RestoreCompositionAsync(request, cancellationToken).ConfigureAwait(false));
        }

        public async Task<MutationOutcome> CreateCompoundComponentAsync(
            CompositionCompoundCreate request,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.CreateCompoundComponentAsync(request, cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// Preparing compound content counts as a read and holds only the read lease, unlike
        /// CreateCompoundComponentAsync above it.
        /// </summary>
        public async Task<CompositionContentPlan> PrepareCompoundContentAsync(
            CompositionContentPreparation request,
            CancellationToken cancellationToken = default)
        {
            using var _ = leases.Read();
            return await inner.PrepareCompoundContentAsync(request, cancellationToken).ConfigureAwait(false);
        }

        public async Task<MutationOutcome> PasteComponentsAsync(
            CompositionPaste request,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.PasteComponentsAsync(request, cancellationToken).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// Inherits every composition member from the base wrapper and adds DuplicateAsync. It keeps
    /// two references to the same inner object, one typed as the composition and one as the
    /// duplication extension, as Over passes them in.
    /// </summary>
    private sealed class LeasedDuplicatingComposition(
        MountGenerationLeases leases,
        IContentComposition inner,
        Ixrovik.Extensions.Layout.IComponentDuplicationExtension duplication)
        : LeasedContentComposition(leases, inner), Ixrovik.Extensions.Layout.IComponentDuplicationExtension
    {
        /// <summary>
        /// Uses the Leases property because the base class's constructor parameter is not in scope
        /// here. Duplication is a write, so it takes the write lease and answers through it.
        /// </summary>
        public async Task<MutationOutcome> DuplicateAsync(
            Ixrovik.Extensions.Layout.ComponentDuplication request,
            CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = Leases.Write();
            return lease.Answer(await duplication.DuplicateAsync(request, cancellationToken).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// The mount's content-media face. Uploads, replacements and deletions run under the mount's
    /// write lease. Binary, preview, facts and presentation reads answer under the read lease, so
    /// a switch waits while one of them finishes.
    /// </summary>
    private sealed class LeasedContentMedia(MountGenerationLeases leases, IContentMedia inner)
        : IContentMedia
    {
        /// <summary>
        /// Each media write takes the write lease before the inner call and passes the outcome
        /// through Answer before returning it.
        /// </summary>
        public async Task<MutationOutcome> UploadAsync(ContentMediaUpload request, CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.UploadAsync(request, cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// The read lease is released when OpenBinary returns, so it covers the inner call only and
        /// not any later use the caller makes of the returned binary.
        /// </summary>
        public ContentMediaBinary OpenBinary(ContentRef reference)
        {
            using var _ = leases.Read();
            return inner.OpenBinary(reference);
        }

        public string? PreviewAddressOf(ContentRef reference, ContentMediaPreviewOptions options)
        {
            using var _ = leases.Read();
            return inner.PreviewAddressOf(reference, options);
        }

        public ContentMediaFacts FactsOf(ContentRef reference)
        {
            using var _ = leases.Read();
            return inner.FactsOf(reference);
        }

        public async Task<MutationOutcome> ReplaceAsync(ContentRef medium, ContentMediaReplacement replacement, CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.ReplaceAsync(medium, replacement, cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// The expected revision and the permanent flag are forwarded as given; permanent and
        /// non-permanent deletes take the same write lease.
        /// </summary>
        public async Task<MutationOutcome> DeleteAsync(ContentRef medium, RevisionToken expected, bool permanent = false, CancellationToken cancellationToken = default)
        {
            using MountWriteLease lease = leases.Write();
            return lease.Answer(await inner.DeleteAsync(medium, expected, permanent, cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// Even these lookups, which take no arguments, run under the read lease.
        /// </summary>
        public ContentMediaFolderType FolderType()
        {
            using var _ = leases.Read();
            return inner.FolderType();
        }

        public ContentMediaAltText AltText()
        {
            using var _ = leases.Read();
            return inner.AltText();
        }
    }
}

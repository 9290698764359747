/*
 * Wraps an editor content-read operation so that every permission question and every editor page
 * load is answered for one acting person, on two kinds of store. Projected stores, whose
 * registration requires proof, are checked under the acting subject and must also be granted
 * authoring by their projection extension. Native stores are checked inside a scope that installs
 * the captured native user, and they are refused outright when no such user was captured or a
 * system content scope is active. The IContentAccess methods pass through Admit and Select first,
 * then delegate to the owner's access. Page loads run ReadEditableAsync: open a view, build the
 * facts page, make it read-only, then restore rights only when every check passes, including a
 * second authoring check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Operations;
using Ixrovik.Providers;
using Ixrovik.Security;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Users;

namespace Ixrovik.Server.Content;

/// <summary>
/// The acting subject and the native user are fixed at construction, so a later change to the
/// owner's subject does not reach this instance.
/// </summary>
internal sealed class RequestEditorAuthoringServices : IContentAccess
{
    private readonly EditorContentReadOperation _owner;
    /// <summary>
    /// Builds the facts page from a request and an optional view. It may return null, which ends
    /// the load with no page and no view.
    /// </summary>
    private readonly Func<EditorItemSourceRequest, EditingView?, EditorItemSourceModel?> _facts;
    private readonly IContentStores? _stores;
    private readonly ActingSubject _actor;
    private readonly AmbientUser? _nativeUser;
    /// <summary>
    /// Used only to find a display name for the content system behind a projected store. It is
    /// empty when none are given.
    /// </summary>
    private readonly IReadOnlyList<MountIntegrationDescriptor> _integrations;

    internal RequestEditorAuthoringServices(
        EditorContentReadOperation owner,
        Func<EditorItemSourceRequest, EditingView?, EditorItemSourceModel?> facts,
        ContentSubject? capturedNativeSubject = null,
        IContentStores? stores = null,
        IReadOnlyList<MountIntegrationDescriptor>? integrations = null)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _facts = facts ?? throw new ArgumentNullException(nameof(facts));
        _stores = stores;
        _integrations = integrations ?? [];
        ActingSubject actor = owner.Subject;
        // Copies kind, id and name into a new ActingSubject, so this instance keeps the subject it
        // was built with.
        _actor = new ActingSubject(actor.Kind, actor.SubjectId, actor.UserName);
        // The native user is captured only for an authenticated subject whose name is non-blank
        // and ordinally equal to the actor's name. Otherwise _nativeUser stays null and every
        // native store is refused.
        if (capturedNativeSubject is not null && capturedNativeSubject.IsAuthenticated
            && MatchesName(capturedNativeSubject.UserName))
        {
            ContentSubject subject = capturedNativeSubject;
            // The ambient user takes the actor's subject id, not an id from the captured subject.
            // It also takes the captured name, display name, email and administrator flag, plus a
            // copy of the role names.
            _nativeUser = new AmbientUser(
                _actor.SubjectId,
                subject.UserName,
                subject.DisplayName,
                subject.Email,
                true,
                subject.IsAdministrator,
                false,
                subject.RoleNames.ToArray());
        }
    }

    internal IContentAccess Access => this;

    /// <summary>
    /// Falls back to the shared ContractAccess registry when no stores were injected.
    /// </summary>
    private IContentStores Stores => _stores ?? ContractAccess.Stores;

    /// <summary>
    /// A blank name never matches, so an actor without a user name matches no subject.
    /// </summary>
    private bool MatchesName(string? name) =>
        !string.IsNullOrWhiteSpace(name)
        && string.Equals(name, _actor.UserName, StringComparison.Ordinal);

    /// <summary>
    /// A null subject means the question is asked for the actor itself, and it passes. A given
    /// subject must be authenticated and carry the actor's name.
    /// </summary>
    private bool MatchesSubject(ContentSubject? subject) =>
        subject is null || (subject.IsAuthenticated && MatchesName(subject.UserName));

    /// <summary>
    /// First gate for every check. The store must be registered, the actor must be a Person with a
    /// non-blank subject id, and any given subject must match; a native store also needs
    /// CanEnterNative. Example: on a native store with no captured user this returns null, so
    /// MayRead is false before the owner is asked.
    /// </summary>
    private ContentStoreRegistration? Admit(string? storeId, ContentSubject? subject)
    {
        ContentStoreRegistration? registration = _owner.FindRegistration(storeId ?? string.Empty);
        if (registration is null
            || _actor.Kind != ActingSubjectKind.Person
            || string.IsNullOrWhiteSpace(_actor.SubjectId)
            || !MatchesSubject(subject))
            return null;
        if (!IsProjected(registration) && !CanEnterNative)
            return null;
        return registration;
    }

    /// <summary>
    /// Second gate for item checks. After Admit, the reference must carry a non-empty item id, and
    /// the owner must allow reading it; on a native store that question is asked under the native
    /// user.
    /// </summary>
    private ContentStoreRegistration? Select(ContentRef? reference, ContentSubject? subject)
    {
        ContentStoreRegistration? registration = Admit(reference?.StoreId, subject);
        if (registration is null || reference is null || reference.ItemId == Guid.Empty)
            return null;
        return (IsProjected(registration)
            ? _owner.Access.MayRead(reference)
            : NativeEntry(() => _owner.Access.MayRead(reference)))
            ? registration : null;
    }

    /// <summary>
    /// An active SystemContentScope blocks native entry even when a native user was captured.
    /// </summary>
    private bool CanEnterNative => _nativeUser is not null && !SystemContentScope.IsActive;

    /// <summary>
    /// Runs action with the acting subject overridden and the captured user made ambient. Both
    /// scopes are disposed in reverse order as soon as action returns; for OpenViewAsync that is
    /// before the load task is awaited.
    /// </summary>
    private T NativeEntry<T>(Func<T> action)
    {
        if (!CanEnterNative)
            throw new ContentReadOnlyException("Captured native authoring authority is unavailable.");
        using var actor = new ActingSubjectOverrideScope(_actor);
        using var user = AmbientUserContext.Enter(_nativeUser!);
        return action();
    }

    /// <summary>
    /// A store counts as projected when its registration requires request-projection proof. Every
    /// other store is treated as native.
    /// </summary>
    private static bool IsProjected(ContentStoreRegistration registration) =>
        RequestProjections.RequiresProof(registration);

    /// <summary>
    /// Display name for refusal sentences: the integration's name for the store's provider,
    /// otherwise the store's own name.
    /// </summary>
    private string CmsOf(ContentStoreRegistration registration) =>
        MountIntegrationDescriptor.CmsNameOf(_integrations, registration.Store.ProviderName)
        ?? registration.Store.Name;

    /// <summary>
    /// Asks the projection extension whether the actor may author. The extension is used only when
    /// the store's provenance records this same subject id. Otherwise the answer is a NotConnected
    /// refusal, and the same holds when the call throws anything but cancellation or
    /// ObjectDisposedException, or returns null.
    /// </summary>
    private async Task<ProjectionAuthoring> AuthoringAsync(
        ContentStoreRegistration registration,
        CancellationToken ct)
    {
        IRequestProjectionProvenanceExtension? origin = RequestProjections.ProvenanceOf(registration);
        IProjectionAuthoringExtension? extension =
            origin is not null && string.Equals(origin.SubjectId, _actor.SubjectId, StringComparison.Ordinal)
            ? registration.GetCapability<IProjectionAuthoringExtension>()
            : null;
        if (extension is null)
            return ProjectionAuthoring.Refused(ProjectionAuthoringStatus.NotConnected);
        ProjectionAuthoring answer;
        // Cancellation propagates only when this token requested it. A cancellation raised
        // elsewhere falls into the next catch and becomes NotConnected.
        try { answer = await extension.MayAuthorAsync(_actor, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is not ObjectDisposedException)
        { return ProjectionAuthoring.Refused(ProjectionAuthoringStatus.NotConnected); }
        _owner.FindRegistration(registration.Store.Id);
        return answer ?? ProjectionAuthoring.Refused(ProjectionAuthoringStatus.NotConnected);
    }

    private ContentBackend? BackendOf(string storeId) => BackendOf(Stores, storeId);

    /// <summary>
    /// Returns null when the registry is null, when resolution throws anything but cancellation, or
    /// when nothing resolves. Backends from a RequestViewStores registry, and those of native or
    /// unregistered stores, are returned as resolved. A projected store's backend is wrapped in a
    /// person read route built from its faces, with writes refused for this actor; it is null when
    /// provenance or faces are missing.
    /// </summary>
    private ContentBackend? BackendOf(IContentStores? registry, string storeId)
    {
        ContentBackend? backend;
        try { backend = registry?.Resolve(storeId); }
        catch (Exception exception) when (exception is not OperationCanceledException) { return null; }
        if (backend is null) return null;
        ContentStoreRegistration? registration = _owner.FindRegistration(storeId);
        if (registry is RequestViewStores) return backend;
        if (registration is null || !IsProjected(registration)) return backend;
        PersonStoreFaces? faces = RequestProjections.ProvenanceOf(registration) is null ? null : RequestProjections.FacesOf(registration);
        return faces is null ? null : PersonReadRoute.Compose(backend, faces, _actor, PersonReadRoute.ProjectionWriteRefusal(storeId, _actor));
    }

    /// <summary>
    /// Blocks on AuthoringAsync with no cancellation token, so the synchronous permission methods
    /// can include the authoring answer.
    /// </summary>
    private bool ProjectionMayAuthor(ContentStoreRegistration registration) =>
        AuthoringAsync(registration, default).GetAwaiter().GetResult().MayAuthor;

    /// <summary>
    /// Shared by the item read checks: run Select, then call ask directly on a projected store or
    /// under the native user otherwise.
    /// </summary>
    private bool ReadKind(ContentRef? reference, ContentSubject? subject, Func<bool> ask)
    {
        ContentStoreRegistration? registration = Select(reference, subject);
        if (registration is null) return false;
        return IsProjected(registration) ? ask() : NativeEntry(ask);
    }

    /// <summary>
    /// Needs nothing beyond Select, which has already asked the owner's MayRead.
    /// </summary>
    public bool MayRead(ContentRef? reference, ContentSubject? subject = null) =>
        Select(reference, subject) is not null;

    public bool MayReadLocale(ContentRef? reference, ContentSubject? subject = null) =>
        ReadKind(reference, subject, () => _owner.Access.MayReadLocale(reference!));

    /// <summary>
    /// Store-wide locale read: only Admit applies, because there is no item to select.
    /// </summary>
    public bool MayReadLocale(string? storeId, string? locale, ContentSubject? subject = null)
    {
        ContentStoreRegistration? registration = Admit(storeId, subject);
        if (registration is null) return false;
        return IsProjected(registration)
            ? _owner.Access.MayReadLocale(storeId!, locale!)
            : NativeEntry(() => _owner.Access.MayReadLocale(storeId!, locale!));
    }

    /// <summary>
    /// Projected stores need, in order: a check that is not native-only, granted authoring, and ask
    /// allowing it, with refusal exceptions read as false. Native stores need a writable store and
    /// ask run under the native user; on that path exceptions from ask reach the caller. Example:
    /// MayLock on a projected store returns false without asking the extension.
    /// </summary>
    private bool WriteKind(ContentRef? reference, ContentSubject? subject, Func<bool> ask, bool nativeOnly = false)
    {
        ContentStoreRegistration? registration = Select(reference, subject);
        if (registration is null) return false;
        return IsProjected(registration)
            ? (!nativeOnly && ProjectionMayAuthor(registration) && ProjectionAllows(ask))
            : registration.Store.CanWrite && NativeEntry(ask);
    }

    /// <summary>
    /// Only exceptions that AccessRefs.IsRefusal recognises become false; any other exception
    /// reaches the caller.
    /// </summary>
    private static bool ProjectionAllows(Func<bool> ask)
    {
        try { return ask(); }
        catch (Exception ex) when (AccessRefs.IsRefusal(ex)) { return false; }
    }

    public bool MayEdit(ContentRef? reference, ContentSubject? subject = null) =>
        WriteKind(reference, subject, () => _owner.Access.MayEdit(reference!));

    public bool MayCreate(ContentRef? parent, string? typeKey = null, ContentSubject? subject = null) =>
        WriteKind(parent, subject, () => _owner.Access.MayCreate(parent!, typeKey));

    public bool MayDelete(ContentRef? reference, ContentSubject? subject = null) =>
        WriteKind(reference, subject, () => _owner.Access.MayDelete(reference!));

    public bool MayRename(ContentRef? reference, ContentSubject? subject = null) =>
        WriteKind(reference, subject, () => _owner.Access.MayRename(reference!));

    public bool MayWriteLocale(ContentRef? reference, ContentSubject? subject = null) =>
        WriteKind(reference, subject, () => _owner.Access.MayWriteLocale(reference!));

    public bool MayWriteInWorkflow(ContentRef? reference, ContentSubject? subject = null) =>
        WriteKind(reference, subject, () => _owner.Access.MayWriteInWorkflow(reference!));

    /// <summary>
    /// nativeOnly means a projected store can never grant a lock.
    /// </summary>
    public bool MayLock(ContentRef? reference, ContentSubject? subject = null) =>
        WriteKind(reference, subject, () => _owner.Access.MayLock(reference!), nativeOnly: true);

    /// <summary>
    /// Store-wide locale write, gated like WriteKind but through Admit only, with no item
    /// selection.
    /// </summary>
    public bool MayWriteLocale(string? storeId, string? locale, ContentSubject? subject = null)
    {
        ContentStoreRegistration? registration = Admit(storeId, subject);
        if (registration is null) return false;
        return IsProjected(registration)
            ? (ProjectionMayAuthor(registration)
                && ProjectionAllows(() => _owner.Access.MayWriteLocale(storeId!, locale!)))
            : (registration.Store.CanWrite && NativeEntry(() => _owner.Access.MayWriteLocale(storeId!, locale!)));
    }

    private ContentRef? ReadRef(EditorItemSourceRequest request) =>
        AccessRefs.ForRead(
            Stores,
            request.StoreId,
            request.ItemId,
            request.LanguageName,
            request.Version,
            defaultForBlankLocale: true);

    private ContentRef? WriteRef(EditorItemSourceRequest request) =>
        AccessRefs.ForWrite(
            Stores,
            request.StoreId,
            request.ItemId,
            request.LanguageName,
            request.Version,
            defaultForBlankLocale: true);

    /// <summary>
    /// Public entry point; it returns only the page and drops the view.
    /// </summary>
    public async Task<EditorItemSourceModel?> GetEditableItemAsync(
        EditorItemSourceRequest request,
        CancellationToken cancellationToken = default)
        => (await ReadEditableWithViewAsync(request, cancellationToken).ConfigureAwait(false)).Item1;

    /// <summary>
    /// Adds rights that depend on the finished page. A missing page always comes back with a null
    /// view. Without IncludeSecurityInfo the pair is returned unchanged.
    /// </summary>
    internal async Task<(EditorItemSourceModel?, EditingView?)> ReadEditableWithViewAsync(
        EditorItemSourceRequest request,
        CancellationToken cancellationToken = default)
    {
        var (facts, view) = await ReadEditableAsync(request, cancellationToken).ConfigureAwait(false);
        if (facts is null || !request.IncludeSecurityInfo) return (facts, facts is null ? null : view);
        facts.Security ??= new EditorItemSecurityModel();
        facts.Security.CanCreate = MayCreateUnder(request);
        // Delete is granted here only when no view was opened and the media item can be deleted;
        // DeleteNeedsNoView is set together with it.
        if (view is null && MayDeleteMedium(request))
        {
            facts.Security.CanDelete = true;
            facts.Security.DeleteNeedsNoView = true;
        }
        return (facts, view);
    }

    /// <summary>
    /// Checks delete on a media item. The backend comes from ContractAccess.Stores rather than the
    /// injected stores, and it must expose Media and support ReadMedia. The item must have media
    /// facts and pass the backend's own MayDelete; any exception other than cancellation gives
    /// false. Native stores run this under the native user, projected stores only under the
    /// acting-subject override.
    /// </summary>
    private bool MayDeleteMedium(EditorItemSourceRequest request)
    {
        ContentStoreRegistration? registration = _owner.FindRegistration(request.StoreId);
        if (registration is null || string.IsNullOrWhiteSpace(request.LanguageName)) return false;
        bool projected = IsProjected(registration);
        if (!projected && !CanEnterNative) return false;
        ContentRef? moving = ReadRef(request);
        if (moving is null) return false;
        ContentBackend? backend = BackendOf(ContractAccess.Stores, request.StoreId);
        if (backend?.Media is null
            || !backend.Capabilities.Supports(ContentOperation.ReadMedia))
            return false;
        Func<bool> deletable = () =>
        {
            try { return backend.Media!.FactsOf(moving) is not null && backend.Access.MayDelete(moving); }
            catch (Exception fault) when (fault is not OperationCanceledException) { return false; }
        };
        if (!projected)
            return NativeEntry(deletable);
        using var actor = new ActingSubjectOverrideScope(_actor);
        return deletable();
    }

    /// <summary>
    /// The store must resolve in ContractAccess.Stores with ReadWrite support for creation or for
    /// media upload. ContractAccess.MayCreate must then return exactly true, so a null answer
    /// counts as no. Example: creation not ReadWrite but media upload ReadWrite still reaches the
    /// MayCreate call.
    /// </summary>
    private bool MayCreateUnder(EditorItemSourceRequest request)
    {
        ContentStoreRegistration? registration = _owner.FindRegistration(request.StoreId);
        if (registration is null || string.IsNullOrWhiteSpace(request.LanguageName)) return false;
        bool projected = IsProjected(registration);
        if (!projected && !CanEnterNative) return false;
        ContentBackend? resolved;
        try { resolved = ContractAccess.Stores?.Resolve(request.StoreId); }
        catch (Exception exception) when (exception is not OperationCanceledException) { return false; }
        ContentCapabilitySet? capabilities = resolved?.Capabilities.Capabilities;
        if (capabilities is null
            || (capabilities.Creation != CapabilitySupport.ReadWrite
                && capabilities.MediaUpload != CapabilitySupport.ReadWrite))
            return false;
        if (!projected)
            return NativeEntry(() => ContractAccess.MayCreate(
                request.StoreId,
                request.ItemId,
                request.LanguageName,
                subject: null) == true);
        using var actor = new ActingSubjectOverrideScope(_actor);
        return ContractAccess.MayCreate(
            request.StoreId,
            request.ItemId,
            request.LanguageName,
            subject: null) == true;
    }

    private async Task<(EditorItemSourceModel?, EditingView?)> ReadEditableAsync(
        EditorItemSourceRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // The read gate is passed no subject, so it is asked for the actor itself. A refused item
        // yields neither a page nor a view.
        ContentStoreRegistration? registration = Select(ReadRef(request), null);
        if (registration is null)
            return (null, (EditingView?)null);
        // A projected store is only opened at its current version.
        if (request.Version != 0 && IsProjected(registration))
            return (null, (EditingView?)null);
        // The callback receives a copy of the request with its own FieldIds array, so changes it
        // makes to that copy do not reach the caller's request.
        var ask = new EditorItemSourceRequest(
            request.StoreId,
            request.ItemId,
            request.LanguageName,
            request.Version)
        {
            IncludeFields = request.IncludeFields,
            FieldIds = request.FieldIds?.ToArray(),
            IncludeSecurityInfo = request.IncludeSecurityInfo,
            IncludeState = request.IncludeState
        };
        var safe = ask;
        bool projected = IsProjected(registration);
        // The view is opened before the facts page is built, so the callback can use it. When
        // opening is refused, a refusal message comes back in place of a view.
        var (view, refusal) = await OpenViewAsync(request, projected, cancellationToken)
            .ConfigureAwait(false);
        _owner.FindRegistration(registration.Store.Id);
        EditorItemSourceModel? facts = projected
            ? _facts(safe, view)
            : NativeEntry(() => _facts(safe, view));
        if (facts is null)
            return (null, (EditingView?)null);
        // Fields the callback marked writable, captured before MakeReadOnly clears them. The
        // native path restores writes only to these fields.
        HashSet<Guid> eligible = facts.Fields?
            .Where(field => field.CanWrite)
            .Select(field => field.Id)
            .ToHashSet() ?? [];

        // The page starts read-only and is only opened for editing when every check passes.
        bool lockApplicable = facts.State.CanLock;
        MakeReadOnly(facts, ReadOnlyReasons.NoEditRight);
        // Only projected refusals name a content system, so cms stays null on native stores.
        string? cms = projected ? CmsOf(registration) : null;
        IReadOnlySet<Guid> writable;
        if (projected)
        {
            // NotConnected and NotGranted are reported before the view is considered, so their
            // sentence takes precedence over a missing view.
            ProjectionAuthoring answer =
                await AuthoringAsync(registration, cancellationToken).ConfigureAwait(false);
            if (answer.Status is ProjectionAuthoringStatus.NotConnected
                or ProjectionAuthoringStatus.NotGranted)
                return (Because(facts, ReadOnlyReasons.For(answer, cms)), view);
            _owner.FindRegistration(registration.Store.Id);
            // Without a view, the open refusal message is shown if there was one, otherwise the
            // NoView sentence.
            if (view is null)
                return (Because(facts, refusal ?? ReadOnlyReasons.NoView(cms)), view);
            if (!answer.MayAuthor)
                return (Because(facts, ReadOnlyReasons.For(answer, cms)), view);
            ContentRef? writeRef = WriteRef(request);
            // MayEdit runs the full WriteKind path again here, including another blocking
            // authoring call.
            if (writeRef is null || !MayEdit(writeRef))
                return (Because(facts, ReadOnlyReasons.NoEditRight), view);
            // On a projected store, the writable fields are those the view lists, not those the
            // callback marked. Example: facts fields A, B and C, with a view row for A by id and
            // an id-less row named like B, give writable {A, B}; C stays read-only.
            writable = Listed(facts, view);
        }
        else
        {
            ContentRef? writeRef = WriteRef(request);
            // A native refusal keeps the NoEditRight reason and may report partial rights through
            // RefusedNative.
            if (writeRef is null || !MayEdit(writeRef))
                return (RefusedNative(facts, request, lockApplicable), view);
            // With no view, an open refusal replaces the reason, and the view is returned as null.
            if (view is null)
            {
                if (refusal is not null) facts.ReadOnlyReason = refusal;
                return (RefusedNative(facts, request, lockApplicable), null);
            }
            writable = eligible;
        }

        _owner.FindRegistration(registration.Store.Id);
        // Rights are checked again just before the page is opened for editing. A right lost since
        // the first check leaves the page read-only.
        cancellationToken.ThrowIfCancellationRequested();
        ProjectionAuthoring? checkedAnswer = projected
            ? await AuthoringAsync(registration, cancellationToken).ConfigureAwait(false)
            : null;
        // On native stores the write reference is rebuilt and checked again. On projected stores
        // the second authoring answer decides.
        bool writeCurrent = !projected
            ? WriteRef(request) is { } checkedRef && MayEdit(checkedRef)
            : checkedAnswer!.MayAuthor;
        // Editing opens only when all of these hold: the view has a revision, it names exactly the
        // requested store, item, locale and version, it has the facts page's type key, and the
        // write right still holds.
        if (view.Revision is null
            || !IsExactly(view, request)
            || !string.Equals(view.Schema.TypeKey, facts.TypeKey, StringComparison.Ordinal)
            || !writeCurrent)
        {
            // A native page takes the view's own reason only when the view has no revision; any
            // other mismatch keeps NoEditRight. A projected page prefers the view's reason in that
            // same case. Failing that, it uses the provider's cannot-write sentence when the right
            // was lost, and otherwise the changed-while-opening sentence.
            if (!projected && view.Revision is null && view.ReadOnlyReason is not null)
                facts.ReadOnlyReason = view.ReadOnlyReason;
            else if (projected)
                facts.ReadOnlyReason = view.Revision is null && view.ReadOnlyReason is not null
                    ? view.ReadOnlyReason
                    : !writeCurrent
                        ? ReadOnlyReasons.CannotWriteNow(checkedAnswer!, cms)
                        : "This item changed while it was being opened. Reload it to edit.";
            // A projected refusal returns the read-only page as it is; a native one may still
            // report partial rights.
            return (projected ? facts : RefusedNative(facts, request, lockApplicable), view);
        }

        // Success reverses MakeReadOnly: the revision comes from the view, the reason is cleared,
        // the lock flag is restored, and each field becomes writable by membership in the chosen
        // set.
        facts.Revision = view.Revision.Value;
        facts.ReadOnlyReason = null;
        facts.State.CanLock = lockApplicable;
        foreach (EditorFieldSourceModel field in facts.Fields ?? [])
            field.CanWrite = writable.Contains(field.Id);
        // When the view was not save-checked, the view's unchecked reason is passed to the page. A
        // field then stays writable only if the view has its row, the row's kind is covered, and
        // the row itself is writable.
        if (!view.IsSaveChecked)
        {
            facts.UncheckedReason = view.UncheckedReason;
            facts.UncheckedReasonCode = view.UncheckedReasonCode;
            foreach (EditorFieldSourceModel field in facts.Fields ?? [])
            {
                FieldValue? current = RowOf(view, field);
                field.CanWrite = field.CanWrite
                    && current is not null
                    && CoveredFieldKinds.Covers(current.Kind)
                    && current.CanWrite;
            }
        }
        // Security and state flags are recomputed last, after the field rights are settled.
        ApplyAuthoring(facts, request, projected);
        return (facts, view);
    }

    /// <summary>Opens the editable view: under the acting subject on a projected store,
    /// under the captured native user otherwise. A write or unsupported refusal is
    /// returned as its message instead of a view.</summary>
    private async Task<(EditingView? View, string? Refusal)> OpenViewAsync(
        EditorItemSourceRequest request,
        bool projected,
        CancellationToken cancellationToken)
    {
        // No reference or no backend gives neither a view nor a refusal, and callers then treat
        // the view as missing.
        ContentRef? reference = ReadRef(request);
        ContentBackend? backend = reference is null ? null : BackendOf(reference.StoreId);
        if (backend is null) return (null, null);
        try
        {
            Task<EditingView?> open;
            if (projected)
            {
                // This scope ends when the block exits, right after the load task is created and
                // before it is awaited.
                using var actor = new ActingSubjectOverrideScope(_actor);
                open = backend.Editable.LoadForEditingAsync(
                    reference!, EditingViewOptions.ForDisplay, cancellationToken);
            }
            else
            {
                open = NativeEntry(() => backend.Editable.LoadForEditingAsync(
                    reference!, EditingViewOptions.ForDisplay, cancellationToken));
            }
            EditingView? view = await open.ConfigureAwait(false);
            return (view, null);
        }
        catch (Exception exception) when (exception is ContentWriteException or NotSupportedException)
        { return (null, exception.Message); }
    }

    /// <summary>
    /// Compares store, item and locale ordinally. A request version of zero or less accepts any
    /// version. A positive version must equal the persisted version that the injected stores map
    /// the view's version to; a failed lookup or a lookup error gives false. Example: request
    /// version 3 and a view mapping to persisted 3 passes, while a mapping to 4 fails.
    /// </summary>
    private bool IsExactly(EditingView view, EditorItemSourceRequest request)
    {
        ContentRef reference = view.Reference;
        if (!string.Equals(reference.StoreId, request.StoreId, StringComparison.Ordinal)
            || reference.ItemId != request.ItemId
            || !string.Equals(reference.Locale, request.LanguageName, StringComparison.Ordinal))
            return false;
        if (request.Version <= 0) return true;
        try { return Stores?.Resolve(request.StoreId)?.Editable.PersistedVersionOf(reference.Version) == request.Version; }
        catch (Exception exception) when (exception is not OperationCanceledException) { return false; }
    }

    /// <summary>The fields of the facts page that the view lists, matched by field id,
    /// or by name for view rows without an id.</summary>
    private static IReadOnlySet<Guid> Listed(EditorItemSourceModel facts, EditingView view)
    {
        HashSet<Guid> ids = new(view.Fields.Where(row => row.FieldId.HasValue).Select(row => row.FieldId!.Value));
        // Name matching is ordinal, so names that differ only in case do not match.
        HashSet<string> names = new(
            view.Fields.Where(row => !row.FieldId.HasValue).Select(row => row.Name), StringComparer.Ordinal);
        return (facts.Fields ?? [])
            .Where(field => ids.Contains(field.Id) || names.Contains(field.Name))
            .Select(field => field.Id)
            .ToHashSet();
    }

    /// <summary>
    /// Returns the same instance, so a refusal can be returned in a single expression.
    /// </summary>
    private static EditorItemSourceModel Because(EditorItemSourceModel facts, string reason)
    {
        facts.ReadOnlyReason = reason;
        return facts;
    }

    /// <summary>The page reads everything, edits nothing, offers no save.</summary>
    private static void MakeReadOnly(EditorItemSourceModel facts, string reason)
    {
        // A null revision is what RefusedNative tests to tell that the page was not opened.
        facts.Revision = null;
        facts.ReadOnlyReason = reason;
        foreach (EditorFieldSourceModel field in facts.Fields ?? [])
            field.CanWrite = false;
        // The security model is replaced rather than edited, which drops any rights the callback
        // set.
        facts.Security = new EditorItemSecurityModel();
        facts.State.CanWrite = facts.State.CanWriteItem
            = facts.State.CanWriteLanguage = facts.State.CanWriteWorkflow = false;
        facts.State.CanLock = false;
    }

    /// <summary>
    /// For a refused native item, reports the write rights the subject still holds
    /// per axis (item, language, workflow, lock), so a partial right is shown. The
    /// page is left as it was when none or all of them hold, or when they cannot
    /// be read.
    /// </summary>
    private EditorItemSourceModel RefusedNative(
        EditorItemSourceModel facts,
        EditorItemSourceRequest request,
        bool lockApplicable)
    {
        // Without IncludeState there are no state flags to report. A page with a revision was
        // opened and is left alone.
        if (!request.IncludeState || facts.Revision is not null) return facts;
        bool item, language, workflow, lockable;
        try
        {
            ContentRef? reference = WriteRef(request);
            if (reference is null) return facts;
            item = MayEdit(reference);
            language = MayWriteLocale(reference);
            workflow = MayWriteInWorkflow(reference);
            // The lock right is asked only when at least one axis holds and the facts page allowed
            // locking.
            if (!item && !language && !workflow) return facts;
            lockable = lockApplicable && MayLock(reference);
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { return facts; }
        if (item && language && workflow) return facts;
        facts.State.CanWriteItem = item;
        facts.State.CanWriteLanguage = language;
        facts.State.CanWriteWorkflow = workflow;
        // Example: item and workflow allowed but language refused sets CanWriteItem and
        // CanWriteWorkflow, clears CanWriteLanguage, and sets CanWrite false.
        facts.State.CanWrite = false;
        facts.State.CanLock = lockable;
        return facts;
    }

    private static FieldValue? RowOf(EditingView view, EditorFieldSourceModel field)
    {
        // Match the same identity the facts page used, so a name-identified
        // field is not read as absent.
        FieldValue? row = view.Field(field.Id);
        // The name fallback considers only rows without an id, so a row identified by id is never
        // matched by name.
        if (row is null && !string.IsNullOrEmpty(field.Name))
            row = view.Fields.FirstOrDefault(candidate => !candidate.FieldId.HasValue
                && string.Equals(candidate.Name, field.Name, StringComparison.Ordinal));
        return row;
    }

    /// <summary>
    /// Recomputes security and state for an opened page. Delete and rename are checked on the read
    /// reference and edit on the write reference, each through the full WriteKind gate.
    /// </summary>
    private void ApplyAuthoring(
        EditorItemSourceModel facts,
        EditorItemSourceRequest request,
        bool projected)
    {
        ContentRef? dele = ReadRef(request);
        ContentRef? write = WriteRef(request);
        if (request.IncludeSecurityInfo)
        {
            // This replaces the empty security model set by MakeReadOnly.
            // ReadEditableWithViewAsync adds CanCreate afterwards.
            facts.Security = new EditorItemSecurityModel
            {
                CanWrite = write is not null && MayEdit(write),
                CanDelete = dele is not null && MayDelete(dele),
                CanRename = dele is not null && MayRename(dele)
            };
        }
        if (request.IncludeState)
        {
            // On a projected store the language and workflow rights follow the edit right.
            bool authored = write is not null && MayEdit(write);
            bool language = projected
                ? authored
                : write is not null && MayWriteLocale(write);
            bool workflow = projected
                ? authored
                : write is not null && MayWriteInWorkflow(write);
            facts.State.CanWriteItem = authored;
            facts.State.CanWriteLanguage = language;
            facts.State.CanWriteWorkflow = workflow;
            // CanWrite is set only when all three rights hold.
            facts.State.CanWrite = authored && language && workflow;
        }
    }

    /// <summary>
    /// Sentences shown as the read-only reason. The cms argument is the display name from CmsOf.
    /// </summary>
    internal static class ReadOnlyReasons
    {
        internal const string NoEditRight = "You do not have permission to edit this item.";

        // The view could not be captured against the resolved reference.
        internal const string ChangedWhileOpening = "This item changed while it was being opened. Reload it to edit.";

        /// <summary>
        /// Used by For for a NotConnected answer that carries no reason of its own.
        /// </summary>
        internal static string NotConnected(string cms) =>
            "This " + cms + " content is not connected for editing right now. "
            + "Reload the page and try again.";

        internal static string NotGranted(string cms) =>
            "You can read this " + cms + " content here, but you have not been given "
            + "permission to edit it.";

        internal static string NoView(string cms) =>
            cms + " could not open this item for editing.";

        /// <summary>
        /// Used by For for any status other than NotConnected and NotGranted, and by CannotWriteNow
        /// when no provider reason applies.
        /// </summary>
        internal static string CannotWrite(string cms) =>
            "Your " + cms + " account cannot edit this content from here right now "
            + "(it has no write access, or the connection is changing).";

        /// <summary>Why editing this item is refused: the provider's own reason when it
        /// gave one, otherwise a sentence for the refusal status.</summary>
        internal static string For(ProjectionAuthoring answer, string cms) => answer.Reason ?? answer.Status switch
        {
            ProjectionAuthoringStatus.NotConnected => NotConnected(cms),
            ProjectionAuthoringStatus.NotGranted => NotGranted(cms),
            _ => CannotWrite(cms)
        };

        /// <summary>The save-time refusal: the provider's reason when the status says it
        /// cannot write and a reason was given, otherwise the generic sentence.</summary>
        internal static string CannotWriteNow(ProjectionAuthoring answer, string cms) =>
            answer.Status is ProjectionAuthoringStatus.CannotAuthor ? answer.Reason ?? CannotWrite(cms) : CannotWrite(cms);
    }
}

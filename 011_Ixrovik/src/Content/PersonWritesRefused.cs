using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Layout;
using Ixrovik.Operations;

namespace Ixrovik.Content;

/// <summary>
/// The person store's presented write surface: every declared write a store can
/// refuse, answering its single declared refusal and nothing else.
/// <para>
/// Deliberately never a person wrap. The capabilities a writer reads as
/// (<see cref="PersonStoreContentWriter"/> and the export channel) are resolved
/// from the concrete skin store and speak the owner voice, so a person write
/// crossing them is re-stamped as the owner — not a consulted denial, a wrong
/// owner. Holding the refused presented contracts closes that at the type level,
/// independently of the scheduler's prevalidation: declared refusal, no
/// authority, complete. Each capability not presented answers false, so a
/// forwarding kernel degrades to a visible conflict instead of a false success.
/// The facade's own runtime presence still takes its owner fallback — whole
/// person-tree retirement needs signed routing and is the ADR's gate — but the
/// person store receives nothing through it as the owner.
/// </para>
/// </summary>
internal sealed class PersonWritesRefused :
    IEditableContent, IContentUndo, IContentPublishing, IContentComposition,
    IContentMutations, IContentMedia, IContentExport, IComponentDuplicationExtension,
    IContentExtension
{
    /// <summary>
    /// Consulted only for numbering and convention answers, never for a write.
    /// </summary>
    private readonly ContentBackend _registered;
    private readonly string _refusal;

    /// <summary>
    /// Both arguments are checked eagerly so an instance always carries a non-blank reason to hand
    /// back.
    /// </summary>
    internal PersonWritesRefused(ContentBackend registered, string refusal)
    {
        _registered = registered ?? throw new ArgumentNullException(nameof(registered));
        _refusal = string.IsNullOrWhiteSpace(refusal)
            ? throw new ArgumentException("A refusal names its reason.", nameof(refusal))
            : refusal;
    }

    internal string Refusal => _refusal;

    /// <summary>
    /// A fresh completed task per call; every write answers PermissionDenied with the same declared
    /// reason, never throws.
    /// </summary>
    private Task<MutationOutcome> Refused()
        => Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(
            MutationOutcome.RejectionKind.Authorization, _refusal));

    // Component duplication (ADR 0023). Routed by the scheduler to the backend of
    // a request's item detail and of each descendant copy it would materialise;
    // the person store never holds a person truth, so every prevalidation names
    // the target as the offender and applies nothing (ADR 0019 refusal list —
    // the duplication decision is an edit: EditOnly).
    public Task<MutationOutcome> DuplicateAsync(
        ComponentDuplication request, CancellationToken cancellationToken = default)
        => Refused();

    // IEditableContent
    public Task<EditingView?> LoadForEditingAsync(
        ContentRef reference, CancellationToken cancellationToken = default)
        => Task.FromResult<EditingView?>(null);

    /// <summary>
    /// Editing views are never produced, so editors see no loadable item rather than a read that
    /// later fails on save.
    /// </summary>
    public Task<EditingView?> LoadForEditingAsync(
        ContentRef reference, EditingViewOptions options,
        CancellationToken cancellationToken = default)
        => Task.FromResult<EditingView?>(null);

    public Task<MutationOutcome> SaveAsync(
        ContentRef reference, FieldPatch patch, RevisionToken expected,
        CancellationToken cancellationToken = default)
        => Refused();

    // Version selectors are numbering conventions, not authority: the registered
    // backend's arithmetic answers truthfully, and anything that might lead to a
    // write meets the refusal anyway.
    public VersionSelector SelectorForPersistedVersion(int persistedVersion)
        => _registered.Editable.SelectorForPersistedVersion(persistedVersion);

    /// <summary>
    /// Delegates without a null check: a registered backend is expected to expose Editable, unlike
    /// the optional Publishing, Mutations and Media used below.
    /// </summary>
    public int PersistedVersionOf(VersionSelector selector)
        => _registered.Editable.PersistedVersionOf(selector);

    // IContentUndo — replay writes; the refusal protects credentials either way,
    // with the ADR-named wording the editor service surfaces on 409.
    public Task<MutationOutcome> ReplayAsync(
        MutationReceipt receipt, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> ReplayLegacyAsync(
        LegacyChange record, CancellationToken cancellationToken = default)
        => Refused();

    /// <summary>
    /// Undo of a created graph uses its own outcome type, reported as refused before any mutation
    /// ran.
    /// </summary>
    public Task<ContentCreatedGraphUndoOutcome> UndoCreatedGraphAsync(
        ContentCreatedGraphUndoRequest request,
        CancellationToken cancellationToken = default)
        => Task.FromResult(
            ContentCreatedGraphUndoOutcome.RefusedBeforeMutation(_refusal));

    // IContentPublishing — reads stay owner-answered (ADR 0019 read component,
    // trusted and sealed pages keep using the owner path); only writes refuse.
    public PublicationScheduleScopes PublishScopes
        => _registered.Publishing?.PublishScopes ?? PublicationScheduleScopes.None;

    /// <summary>
    /// No targets and NotPublished keep callers from offering a publish that would only be refused.
    /// </summary>
    public IReadOnlyList<ContentPublishTarget> TargetsFor(ContentRef reference)
        => Array.Empty<ContentPublishTarget>();

    public ContentPublishState StateOf(
        ContentRef reference, ContentPublishTarget target)
        => ContentPublishState.NotPublished;

    public Task<MutationOutcome> PublishAsync(
        ContentPublishRequest request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> UnpublishAsync(
        ContentPublishRequest request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> ArchiveAsync(
        ContentRef item, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> UnarchiveAsync(
        ContentRef item, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> SetPublishingRestrictionsAsync(
        ContentPublishingRestrictionsChange request,
        CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> SchedulePublicationAsync(
        ContentPublicationScheduleRequest request,
        CancellationToken cancellationToken = default)
        => Refused();

    /// <summary>
    /// Schedule listing answers an empty Exact set rather than the registered backend's scopes, so
    /// no existing schedule is shown as cancellable.
    /// </summary>
    public Task<ContentPublicationSchedules> PublicationSchedulesOfAsync(
        ContentRef item, CancellationToken cancellationToken = default)
        => Task.FromResult(new ContentPublicationSchedules(
            PublicationScheduleScopes.None,
            Array.Empty<ContentPublicationSchedule>()));

    public Task<MutationOutcome> CancelPublicationScheduleAsync(
        ContentRef item, string scheduleKey,
        CancellationToken cancellationToken = default)
        => Refused();

    // IContentComposition — a composition query (whether an item holds components
    // before a delete), not a trusted content answer: no person data loads here.
    public Task<CompositionView?> LoadCompositionAsync(
        ContentRef reference, CancellationToken cancellationToken = default)
        => Task.FromResult<CompositionView?>(null);

    public Task<MutationOutcome> AddComponentAsync(
        CompositionAdd request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> RemoveComponentsAsync(
        CompositionRemove request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> MoveComponentAsync(
        CompositionMove request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> RestoreCompositionAsync(
        CompositionRestore request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> CreateCompoundComponentAsync(
        CompositionCompoundCreate request,
        CancellationToken cancellationToken = default)
        => Refused();

    /// <summary>
    /// Null plan means no compound content is prepared, so the following create meets the refusal
    /// without staged data.
    /// </summary>
    public Task<CompositionContentPlan?> PrepareCompoundContentAsync(
        CompositionContentPreparation request,
        CancellationToken cancellationToken = default)
        => Task.FromResult<CompositionContentPlan?>(null);

    public Task<MutationOutcome> PasteComponentsAsync(
        CompositionPaste request, CancellationToken cancellationToken = default)
        => Refused();

    // IContentMutations. ProposeName stays truthful (the registered backend's
    // numbering is not authority), so the editor services compute the right
    // request and the refusal arrives at the single write choke.
    public string ProposeName(string requestedName)
        => _registered.Mutations?.ProposeName(requestedName) ?? requestedName ?? string.Empty;

    /// <summary>
    /// Falls back to an empty list when the registered backend has no mutation capability.
    /// </summary>
    public IReadOnlyList<ContentCopyIdentity> CopiesMadeBy(MutationReceipt receipt)
        => _registered.Mutations?.CopiesMadeBy(receipt)
            ?? (IReadOnlyList<ContentCopyIdentity>)Array.Empty<ContentCopyIdentity>();

    public Task<MutationOutcome> CreateAsync(
        ContentCreation request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> CopyAsync(
        ContentCopy request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> CreateFromBranchAsync(
        ContentBranchCreation request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> MoveAsync(
        ContentMove request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> RenameAsync(
        ContentRename request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> DeleteAsync(
        ContentDeletion request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> RestoreAsync(
        ContentRestore request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> AddVersionAsync(
        ContentVersionCreation request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> MoveToPositionAsync(
        ContentPositionedMove request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> RemoveVersionAsync(
        ContentVersionRemoval request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> ChangeTypeAsync(
        ContentTypeChange request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> LockAsync(
        ContentRef version, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> UnlockAsync(
        ContentRef version, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> ImportAsync(
        ContentImport request, CancellationToken cancellationToken = default)
        => Refused();

    // Thumbnails are a person metadata fact like description: setting one on a
    // person item needs signed person routing, not the owner log — the ADR 0019
    // gate. Refused for now, surfaced and undoable.
    public Task<MutationOutcome> SetThumbnailAsync(
        ContentThumbnailChange request, CancellationToken cancellationToken = default)
        => Refused();

    public Task<MutationOutcome> LinkTypeDefaultsAsync(
        ContentTypeDefaultsLink request, CancellationToken cancellationToken = default)
        => Refused();

    // IContentMedia. person/ holds no media in Ixrovik; the presented surface
    // still answers truthfully (the inherited naming conventions the kernel uses
    // to recognise an upload target) and every open or write meets the refusal.
    public Task<MutationOutcome> UploadAsync(
        ContentMediaUpload request, CancellationToken cancellationToken = default)
        => Refused();

    /// <summary>
    /// Media reads answer absent rather than refused; these members have no outcome to carry a
    /// reason.
    /// </summary>
    public ContentMediaBinary? OpenBinary(ContentRef reference) => null;

    public string? PreviewAddressOf(ContentRef reference, ContentMediaPreviewOptions options)
        => null;

    public ContentMediaFacts? FactsOf(ContentRef reference) => null;

    public Task<MutationOutcome> ReplaceAsync(
        ContentRef medium, ContentMediaReplacement replacement,
        CancellationToken cancellationToken = default)
        => Refused();

    /// <summary>
    /// This media overload shares the DeleteAsync name with the content deletion above and is told
    /// apart by its parameters.
    /// </summary>
    public Task<MutationOutcome> DeleteAsync(
        ContentRef medium, RevisionToken expected, bool permanent = false,
        CancellationToken cancellationToken = default)
        => Refused();

    /// <summary>
    /// Without a media capability the store reports no folders and no alt text, the most
    /// restrictive convention.
    /// </summary>
    public ContentMediaFolderType FolderType()
        => _registered.Media?.FolderType() ?? ContentMediaFolderType.NoFolders;

    public ContentMediaAltText AltText()
        => _registered.Media?.AltText() ?? ContentMediaAltText.None;

    // IContentExport — package export is a read capacity (a person store can
    // still be exported first); the per-type export gate still governs, and the
    // presented surface answers truthfully rather than speaking the owner voice.
    public Task<ContentExportItem?> ExportAsync(
        ContentRef reference, CancellationToken cancellationToken = default)
        => Task.FromResult<ContentExportItem?>(null);

    /// <summary>
    /// Export and root archive answer null, so nothing is exported through this surface.
    /// </summary>
    public Task<ContentRootBackup?> ArchiveRootAsync(
        ContentRef reference, CancellationToken cancellationToken = default)
        => Task.FromResult<ContentRootBackup?>(null);
}

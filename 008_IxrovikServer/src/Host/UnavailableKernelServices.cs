using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Hosting;
using Ixrovik.Media;
using Ixrovik.Operations;
using Ixrovik.Settings;

namespace Ixrovik.Server.Host;

/// <summary>Every editor cap that needs the item facade (Composite G3): refuses at the point of USE - the settings
/// cache-invalidation fan-out and the degraded settings write port - so the host composes without serving apps.</summary>
internal sealed class UnavailableEditorItemLoader : IEditorItemLoader
{
    public ContentItemDescriptor Load(ItemDescriptor descriptor, bool bypassLanguageGate = false) =>
        throw new KernelNotComposedException("Editor item loading (kernel item resolution)");
}

/// <summary><see cref="IFallbackProvider"/> the host registers: the legacy-local consent resolves through the
/// authoritative LOCAL consent store (Composite G3) - dead EM chains are never resolved, a legacy provider cannot
/// reach the authoritative store, ADR-0006 P4.</summary>
internal sealed class NoFallbackProvider : IFallbackProvider;

/// <summary><see cref="IMediaEditor"/> the host registers: legacy media EDITING (upload, replace, open) refuses
/// until the media workflow face carries it (Composite G3) - the media READ seams are provider-backed. Mirrors the
/// licensed <c>UnavailableMediaGeneration</c> discipline.</summary>
internal sealed class UnavailableMediaEditor : IMediaEditor
{
    /// <summary>
    /// Store-addressed members name the store in the refusal so the message points at what was
    /// asked for.
    /// </summary>
    private static KernelNotComposedException Refusal(string store) =>
        new("Legacy media editing (IMediaEditor) of store '" + store + "'");

    /// <summary>
    /// Request-based members name the member instead, since the request is not inspected.
    /// </summary>
    private static KernelNotComposedException RequestRefusal(string member) =>
        new("Legacy media editing (IMediaEditor." + member + ")");

    public Task<MediaItemReceipt> UploadMediaAsync(MediaUploadRequest request, CancellationToken ct = default) =>
        throw RequestRefusal(nameof(UploadMediaAsync));

    public Task<MediaItemReceipt> ReplaceMediaBinaryAsync(MediaReplaceRequest request, CancellationToken ct = default) =>
        throw RequestRefusal(nameof(ReplaceMediaBinaryAsync));

    public Stream OpenMediaStream(string store, Guid itemId) => throw Refusal(store);

    public MediaInfo GetMediaInfo(string store, Guid itemId) => throw Refusal(store);
}

/// <summary>The first licensed-store host's by-design editor answer: host-core serves every store through its
/// contract faces only, so the legacy publish editor (<c>IPublishEditor</c> -- the editor sessions and apps) has
/// NOTHING to publish through, on ANY item of ANY store. That is not "store not migrated" plumbing -- it is the
/// switchover's stated shape (a store publishes through its own publishing face). <see cref="GetTargetComparisons"/>
/// alone stays ANSWERABLE - empty per coordinate: an editor layout asks for target comparison status while decorating
/// the shell, and a freshly-created item has no target rows anyway (the native page hides the panel on an empty
/// comparison list, the media page's own convention). Every MUTATING or item-target seam refuses meaningfully - never
/// a fake success, never a move to the config layer.</summary>
internal sealed class UnavailablePublishEditor : IPublishEditor
{
    internal static ContentOperationRefusedException Refusal(string subject) =>
        new(ContentOperationRefusalReason.ProviderUnsupported,
            subject + " cannot be published through the legacy publish editor: host-core serves every store through its "
                    + "contract faces only, and a store publishes through its own publishing face when it states that the face "
                    + "carries the publish job.");

    public IReadOnlyDictionary<ContentRef, IReadOnlyList<PublishTargetComparison>> GetTargetComparisons(
        IReadOnlyCollection<ContentRef> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // One entry per distinct coordinate; a duplicate in the input overwrites its own empty
        // entry, so the result may be smaller than the input.
        var result = new Dictionary<ContentRef, IReadOnlyList<PublishTargetComparison>>();
        foreach (var item in items)
        {
            // A null coordinate fails the whole call instead of being skipped, so no partial map
            // is returned.
            if (item is null)
                throw new ArgumentException("A publish comparison coordinate cannot be null.", nameof(items));
            result[item] = Array.Empty<PublishTargetComparison>();
        }

        return result;
    }

    /// <summary>
    /// Answers empty rather than refusing, consistent with the empty comparison list for the same
    /// item.
    /// </summary>
    public IReadOnlyList<PublishTargetInfo> GetPublishTargets(string store, Guid itemId) =>
        Array.Empty<PublishTargetInfo>();

    /// <summary>
    /// Unlike targets, languages refuse, since an empty list could be read as "publishable in no
    /// language".
    /// </summary>
    public IReadOnlyList<string> GetPublishLanguages(string store, Guid itemId) =>
        throw Refusal($"Item {itemId:D} of store '{store}'");

    public Task EnsureCanPublishAsync(PublishItemRequest request, PublishOperationKind operation, CancellationToken ct = default) =>
        throw Refusal(Subject(request));

    public Task<PublishReceipt> PublishAsync(PublishItemRequest request, CancellationToken ct = default) =>
        throw Refusal(Subject(request));

    public Task<PublishReceipt> UnpublishAsync(PublishItemRequest request, CancellationToken ct = default) =>
        throw Refusal(Subject(request));

    public Task<PublishReceipt> ArchiveAsync(PublishItemRequest request, CancellationToken ct = default) =>
        throw Refusal(Subject(request));

    public Task<PublishReceipt> UnarchiveAsync(PublishItemRequest request, CancellationToken ct = default) =>
        throw Refusal(Subject(request));

    /// <summary>
    /// Tolerates a null request so the refusal, not a NullReferenceException, is what the caller
    /// sees.
    /// </summary>
    private static string Subject(PublishItemRequest? request) => request is null
        ? "The request"
        : $"Item {request.ItemId:D}";
}

/// <summary>The cleanup evaluator the host registers: pending cleanup database work refuses instead of deleting from
/// item XML without a server-side reference scan or touching a store that no longer shelters blob bytes.</summary>
internal sealed class UnavailableBlobReferenceEvaluator : IBlobReferenceEvaluator
{
    /// <summary>
    /// The null-conditional keeps a null candidate from masking the refusal; the id then formats as
    /// empty.
    /// </summary>
    public BlobReferenceEvaluation Evaluate(BlobCleanupCandidate candidate) =>
        throw new KernelNotComposedException($"Blob reference evaluation of blob {candidate?.BlobId:D}");
}

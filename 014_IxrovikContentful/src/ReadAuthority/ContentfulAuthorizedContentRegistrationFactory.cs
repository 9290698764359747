using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Reader;
using Ixrovik.Extensions.Attribution;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// Registers one resolved read session as an authorized content view whose reads go through the
/// person's scoped reads, over the management API endpoint and HTTP client it was built with.
/// Disposing it releases the read transport; the HTTP client stays its owner's.
/// </summary>
public sealed class ContentfulAuthorizedContentRegistrationFactory : IDisposable
{
    private readonly ContentfulReadSessionAuthority _authority;
    private readonly ContentfulScopedReadHost _personReads;
    private readonly ContentfulAuthorizedReadGateway _transport;
    private readonly ContentfulLocalWrites? _localWrites;
    private readonly ContentfulIssuedIds? _issuedIds;
    private readonly ContentfulAssetFiles? _assetFiles;
    private readonly ContentfulTypeThumbnails? _typeThumbnails;
    private readonly IProjectionAuthoringGate? _authoring;
    private readonly IProjectionWritesExtension? _writes;
    private readonly IContentAccess? _mountAccess;

    public ContentfulAuthorizedContentRegistrationFactory(
        string managementApiBaseUrl,
        ContentfulReadSessionAuthority authority,
        ContentfulScopedReadHost personReads,
        HttpClient http,
        ContentfulLocalWrites? localWrites = null,
        ContentfulCmaAnswerLedger? answers = null,
        ContentfulIssuedIds? issuedIds = null,
        ContentfulAssetFiles? assetFiles = null,
        ContentfulTypeThumbnails? typeThumbnails = null,
        IProjectionAuthoringGate? authoring = null,
        IProjectionWritesExtension? writes = null,
        IContentAccess? mountAccess = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(managementApiBaseUrl);
        ArgumentNullException.ThrowIfNull(http);
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _personReads = personReads ?? throw new ArgumentNullException(nameof(personReads));
        // The scoped reads are sent with the caller's client, so its pacing applies to them.
        _transport = new ContentfulAuthorizedReadGateway(managementApiBaseUrl, http, answers: answers);
        _localWrites = localWrites;
        _issuedIds = issuedIds;
        _assetFiles = assetFiles;
        _typeThumbnails = typeThumbnails;
        _authoring = authoring;
        _writes = writes;
        _mountAccess = mountAccess;
    }

    /// <summary>
    /// The session's authorized view of the source store, read through scoped reads; the registration
    /// disposes <paramref name="ownedResources"/> when it is disposed.
    /// </summary>
    public ContentfulAuthorizedContentRegistration Register(
        ContentfulReadSession session,
        ContentStore sourceStore,
        ContentfulAuthorizedContentProjectionOptions projectionOptions,
        IDisposable[] ownedResources)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(projectionOptions);
        var adapter = new ContentfulAuthorizedContentRegistrationAdapter
        {
            IssuedIds = _issuedIds,
            AssetFiles = _assetFiles,
            TypeThumbnails = _typeThumbnails,
            Authoring = _authoring,
            Writes = _writes,
            MountAccess = _mountAccess,
        };
        var scoped = new ContentfulScopedPersonReads(
            _authority, session, _personReads, _transport, adapter, projectionOptions,
            _localWrites, _issuedIds);
        return adapter.RegisterScoped(session, sourceStore, projectionOptions, scoped, ownedResources);
    }

    public void Dispose() => _transport.Dispose();
}

/*
 * Exposes Umbraco management API endpoints as typed methods that build a path, query string or
 * JSON body and hand each request to the one UmbracoHttpChannel created in the constructor. Reads
 * go through Get, which asks the channel for JSON on the management API and maps it to the result
 * type. Writes go through the channel's SendAsync with a body factory and, for many calls that
 * change an existing node, a header callback from Fenced that carries the caller's expected
 * revision. Argument checks (Paging, Ids and per-method rules) run before the channel is called,
 * so bad input fails without a request. Write answers become an UmbracoWriteAck through its From
 * method, except publish-with-descendants, which is read as a task to poll, and the data-type
 * update and temporary-file upload, which drop the answer.
 */
using System.Text.Json.Nodes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Http;

namespace Ixrovik.Umbraco.Management;

/// <summary>
/// The Umbraco management API over the integration's HTTP channel. Every call names
/// its API and its version explicitly.
/// </summary>
public sealed class UmbracoManagementGateway
{
    // The two management API roots.
    internal const string Root = "/umbraco/management/api/v1";
    internal const string RootV11 = "/umbraco/management/api/v1.1";

    /// <summary>
    /// Content type for PatchDocumentAsync's body; every other JSON body goes out as
    /// application/json through Body's default.
    /// </summary>
    private const string JsonPatchMediaType = "application/json-patch+json";

    /// <summary>
    /// The only route to the server: every method here, read or write, calls through this channel,
    /// which holds the HTTP client, base URI, token source, journal and pacer.
    /// </summary>
    private readonly UmbracoHttpChannel _channel;

    public UmbracoManagementGateway(
        HttpClient http,
        Uri baseUri,
        IUmbracoAccessTokenSource tokens,
        UmbracoCallJournal? journal = null,
        SlidingWindowPacer? pacer = null)
    {
        // Only the token source is checked for null here; the client and base URI are passed on as
        // they are, and journal and pacer may stay null.
        _channel = new UmbracoHttpChannel(http, baseUri, tokens ?? throw new ArgumentNullException(nameof(tokens)), journal, pacer);
    }

    /// <summary>
    /// Hands out the channel's own journal so code in the same assembly can use the record of calls
    /// made through this gateway.
    /// </summary>
    internal UmbracoCallJournal Journal => _channel.Journal;

    /// <summary>How the installation authenticates.</summary>
    public UmbracoCredentialKind Credential => _channel.CredentialKind;

    // --- Server and identity reads ---

    public Task<UmbracoServerInformation> GetServerInformationAsync(CancellationToken cancellationToken = default)
        => Get<UmbracoServerInformation>("/umbraco/management/api/v1/server/information", cancellationToken);

    /// <summary>The identity behind the credential.</summary>
    public Task<UmbracoCurrentUser> GetCurrentUserAsync(CancellationToken cancellationToken = default)
        => Get<UmbracoCurrentUser>("/umbraco/management/api/v1/user/current", cancellationToken);

    /// <summary>Relay form of the identity read above: the raw answer, passed on as it is.</summary>
    internal Task<UmbracoRelayAnswer> RelayCurrentUserAsync(CancellationToken cancellationToken = default)
        => _channel.RelayAsync(UmbracoApi.Management, "/umbraco/management/api/v1/user/current", headers =>
        {
            // The relay request asks for JSON through the Accept header, while its answer is
            // passed back without being mapped to UmbracoCurrentUser.
            headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }, cancellationToken);

    /// <summary>
    /// Unlike the tree reads, skip and take have defaults here, so a bare call asks for the first
    /// 100 languages.
    /// </summary>
    public Task<UmbracoPaged<UmbracoLanguage>> GetLanguagesAsync(int skip = 0, int take = 100, CancellationToken cancellationToken = default)
    {
        // Paging rejects a negative skip or a take below 1 before the query is built; because this
        // method is not async, the exception is thrown at the call itself rather than stored in
        // the returned task.
        Paging(skip, take);
        return Get<UmbracoPaged<UmbracoLanguage>>(
            "/umbraco/management/api/v1/language" + UmbracoQuery.Of(("skip", skip), ("take", take)), cancellationToken);
    }

    /// <summary>
    /// Root level of the content tree, one page at a time; use GetDocumentTreeChildrenAsync with a
    /// returned item's id to go a level deeper.
    /// </summary>
    public Task<UmbracoPaged<UmbracoDocumentTreeItem>> GetDocumentTreeRootAsync(int skip, int take, CancellationToken cancellationToken = default)
    {
        Paging(skip, take);
        return Get<UmbracoPaged<UmbracoDocumentTreeItem>>(
            "/umbraco/management/api/v1/tree/document/root" + UmbracoQuery.Of(("skip", skip), ("take", take)), cancellationToken);
    }

    /// <summary>
    /// The parent id, skip and take all travel in the query string, not in the path.
    /// </summary>
    public Task<UmbracoPaged<UmbracoDocumentTreeItem>> GetDocumentTreeChildrenAsync(Guid parentId, int skip, int take, CancellationToken cancellationToken = default)
    {
        Paging(skip, take);
        return Get<UmbracoPaged<UmbracoDocumentTreeItem>>(
            "/umbraco/management/api/v1/tree/document/children" + UmbracoQuery.Of(("parentId", parentId), ("skip", skip), ("take", take)), cancellationToken);
    }

    /// <summary>
    /// Answers a plain list, not a paged result, so no skip or take is checked or sent.
    /// </summary>
    public Task<IReadOnlyList<UmbracoDocumentTreeItem>> GetDocumentTreeAncestorsAsync(Guid descendantId, CancellationToken cancellationToken = default)
        => Get<IReadOnlyList<UmbracoDocumentTreeItem>>(
            "/umbraco/management/api/v1/tree/document/ancestors" + UmbracoQuery.Of(("descendantId", descendantId)), cancellationToken);

    /// <summary>
    /// The "D" format writes the Guid as 32 hex digits in hyphenated groups, the form used in every
    /// path in this class.
    /// </summary>
    public Task<UmbracoDocument> GetDocumentAsync(Guid id, CancellationToken cancellationToken = default)
        => Get<UmbracoDocument>("/umbraco/management/api/v1/document/" + id.ToString("D"), cancellationToken);

    // --- Content writes ---

    /// <summary>Changes values field by field. <paramref name="fence"/> pins the revision
    /// this write was built against.</summary>
    public async Task<UmbracoWriteAck> PatchDocumentAsync(
        Guid id,
        IReadOnlyList<UmbracoPatchOperation> operations,
        UmbracoFence? fence = null,
        CancellationToken cancellationToken = default)
    {
        // In this async method the null check and the empty check throw inside the returned task,
        // so the caller sees the exception when awaiting, not when calling.
        ArgumentNullException.ThrowIfNull(operations);
        if (operations.Count == 0)
        {
            throw new ArgumentException("A patch holds at least one operation.", nameof(operations));
        }

        // Each operation renders itself through ToJson, and the results are wrapped as
        // {"operations": [...]}.
        var body = new JsonObject { ["operations"] = new JsonArray(operations.Select(o => o.ToJson()).ToArray()) };
        // The body is passed as a factory, so each time the channel invokes it a new StringContent
        // is built from the same JsonObject; the fence, when given, becomes a header added to the
        // request.
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Patch,
            "/umbraco/management/api/v1/document/" + id.ToString("D") + "/patch", () => Body(body, JsonPatchMediaType),
            cancellationToken, Fenced(fence)).ConfigureAwait(false);
        // The channel's answer is turned into the acknowledgement returned by every fenced write
        // in this class.
        return UmbracoWriteAck.From(answer);
    }

    /// <summary>Publishes the named cultures, each at once or on a schedule. <paramref
    /// name="fence"/> pins the revision the publish was built against.</summary>
    public async Task<UmbracoWriteAck> PublishDocumentAsync(Guid id, IReadOnlyList<UmbracoPublishSchedule> schedules, UmbracoFence? fence = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(schedules);
        if (schedules.Count == 0)
        {
            // The message states the rule for invariant documents: they name one schedule whose
            // culture is null.
            throw new ArgumentException("Publish names at least one culture (null for an invariant document).", nameof(schedules));
        }

        var body = new JsonObject
        {
            ["publishSchedules"] = new JsonArray(schedules.Select(s =>
            {
                // One row per schedule; a null culture is written as a JSON null, which is how an
                // invariant document is addressed.
                var row = new JsonObject { ["culture"] = s.Culture };
                // A row without a "schedule" object publishes at once; only schedule entries carry
                // the publish and unpublish times.
                if (s.IsSchedule)
                {
                    row["schedule"] = new JsonObject { ["publishTime"] = s.PublishTime, ["unpublishTime"] = s.UnpublishTime };
                }

                // The cast to JsonNode lets the rows form the JsonNode array that JsonArray takes.
                return (JsonNode)row;
            }).ToArray()),
        };
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Put,
            "/umbraco/management/api/v1/document/" + id.ToString("D") + "/publish", () => Body(body), cancellationToken, Fenced(fence)).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    /// <summary>Unpublishes the named cultures; with none named the body carries no
    /// culture list.</summary>
    public async Task<UmbracoWriteAck> UnpublishDocumentAsync(Guid id, IReadOnlyList<string>? cultures, UmbracoFence? fence = null, CancellationToken cancellationToken = default)
    {
        var body = new JsonObject();
        // A null or empty list leaves the body as an empty object {} with no "cultures" key at
        // all, rather than an empty array.
        if (cultures is { Count: > 0 })
        {
            body["cultures"] = new JsonArray(cultures.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray());
        }

        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Put,
            "/umbraco/management/api/v1/document/" + id.ToString("D") + "/unpublish", () => Body(body), cancellationToken, Fenced(fence)).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    // --- Publishing as a background task ---

    /// <summary>Publishes the node and its descendants as a background task; the answer
    /// names the task.</summary>
    public async Task<UmbracoPublishTask> PublishDocumentWithDescendantsAsync(
        Guid id,
        IReadOnlyList<string> cultures,
        bool includeUnpublishedDescendants,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(cultures);
        // Unlike UnpublishDocumentAsync, an empty culture list is not dropped here: it is sent as
        // "cultures": [] next to the descendants flag.
        var body = new JsonObject
        {
            ["includeUnpublishedDescendants"] = includeUnpublishedDescendants,
            ["cultures"] = new JsonArray(cultures.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray()),
        };
        var path = "/umbraco/management/api/v1/document/" + id.ToString("D") + "/publish-with-descendants";
        // This write sends no fence header, so no expected revision is checked for it.
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Put, path, () => Body(body), cancellationToken)
            .ConfigureAwait(false);
        // The answer is mapped to UmbracoPublishTask with the API, verb and path this request
        // used; its task id is what GetPublishWithDescendantsResultAsync takes to fetch the
        // outcome later.
        return UmbracoHttpChannel.Read<UmbracoPublishTask>(UmbracoApi.Management, "PUT", path, answer);
    }

    /// <summary>
    /// Polling read for a background publish: both the document id and the task id from
    /// PublishDocumentWithDescendantsAsync go into the path.
    /// </summary>
    public Task<UmbracoPublishTask> GetPublishWithDescendantsResultAsync(Guid id, Guid taskId, CancellationToken cancellationToken = default)
        => Get<UmbracoPublishTask>(
            "/umbraco/management/api/v1/document/" + id.ToString("D") + "/publish-with-descendants/result/" + taskId.ToString("D"), cancellationToken);

    // --- Versions ---

    /// <summary>The node's recorded versions, paged by whole pages: skip must be a
    /// multiple of take.</summary>
    public Task<UmbracoPaged<UmbracoDocumentVersion>> GetDocumentVersionsAsync(
        Guid documentId, string? culture, int skip, int take, CancellationToken cancellationToken = default)
    {
        // Paging runs first, so take is at least 1 by the time of the modulo below and the
        // division cannot be by zero.
        Paging(skip, take);
        // Skip must land on a page boundary: skip 40 with take 20 passes (40 % 20 = 0), while skip
        // 30 with take 20 throws (30 % 20 = 10).
        if (skip % take != 0)
        {
            throw new ArgumentException($"Umbraco pages versions by whole pages: skip ({skip}) must be a multiple of take ({take}).", nameof(skip));
        }

        // The culture is passed to the query builder as given, null included.
        return Get<UmbracoPaged<UmbracoDocumentVersion>>(
            "/umbraco/management/api/v1/document-version" + UmbracoQuery.Of(
                ("documentId", documentId), ("culture", culture), ("skip", skip), ("take", take)), cancellationToken);
    }

    /// <summary>One version with its values.</summary>
    public Task<UmbracoDocumentVersionValues> GetDocumentVersionAsync(Guid versionId, CancellationToken cancellationToken = default)
        => Get<UmbracoDocumentVersionValues>("/umbraco/management/api/v1/document-version/" + versionId.ToString("D"), cancellationToken);

    /// <summary>Makes a recorded version current again.</summary>
    public async Task<UmbracoWriteAck> RollbackDocumentVersionAsync(
        Guid versionId, string culture, UmbracoFence? fence = null, CancellationToken cancellationToken = default)
    {
        // A rollback sends no body (the factory is null); the version sits in the path and the
        // culture in the query string.
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Post,
            "/umbraco/management/api/v1/document-version/" + versionId.ToString("D") + "/rollback" + UmbracoQuery.Of(("culture", culture)),
            null, cancellationToken, Fenced(fence)).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    /// <summary>Resolves user ids, such as version authors, to user items.</summary>
    public Task<IReadOnlyList<UmbracoUserItem>> GetUserItemsAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
    {
        // Ids throws on a null or empty collection, so no batch request is ever built without an
        // id.
        Ids(ids);
        return Get<IReadOnlyList<UmbracoUserItem>>(
            "/umbraco/management/api/v1/item/user" + UmbracoQuery.Of(("id", ids)), cancellationToken);
    }

    /// <summary>Creates a document with its variants' names and no values. The <paramref
    /// name="document"/> Id is chosen by the caller.</summary>
    public async Task<UmbracoWriteAck> CreateDocumentAsync(UmbracoDocumentCreate document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The caller's Id is sent as the new document's id; parent and template go through
        // Reference, so a null one is written as JSON null instead of an {"id": ...} object.
        var body = new JsonObject
        {
            ["id"] = document.Id.ToString("D"),
            ["parent"] = Reference(document.ParentId),
            ["documentType"] = new JsonObject { ["id"] = document.DocumentTypeId.ToString("D") },
            ["template"] = Reference(document.TemplateId),
            ["variants"] = new JsonArray(document.Variants.Select(v => (JsonNode)new JsonObject
            {
                // Culture and segment are copied as given, so null is written as JSON null.
                ["culture"] = v.Culture, ["segment"] = v.Segment, ["name"] = v.Name,
            }).ToArray()),
            ["values"] = new JsonArray(),
        };
        // Creation sends no fence, since the document has no revision yet to pin.
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Post,
            "/umbraco/management/api/v1/document", () => Body(body), cancellationToken).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    public async Task<UmbracoWriteAck> MoveDocumentAsync(Guid id, Guid? parentId, UmbracoFence? fence = null, CancellationToken cancellationToken = default)
    {
        // Reference(parentId) turns a null parent into "target": null rather than an object with
        // an id.
        var body = new JsonObject { ["target"] = Reference(parentId) };
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Put,
            "/umbraco/management/api/v1/document/" + id.ToString("D") + "/move", () => Body(body), cancellationToken, Fenced(fence)).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    /// <summary>Copies a document; the copy is never related to its original.</summary>
    public async Task<UmbracoWriteAck> CopyDocumentAsync(Guid id, Guid? parentId, bool includeDescendants, CancellationToken cancellationToken = default)
    {
        // relateToOriginal is always false whatever the caller passes, and the copy call carries
        // no fence.
        var body = new JsonObject
        {
            ["target"] = Reference(parentId),
            ["relateToOriginal"] = false,
            ["includeDescendants"] = includeDescendants,
        };
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Post,
            "/umbraco/management/api/v1/document/" + id.ToString("D") + "/copy", () => Body(body), cancellationToken).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    public async Task<UmbracoWriteAck> SortDocumentsAsync(Guid? parentId, IReadOnlyList<Guid> order, UmbracoFence? fence = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (order.Count == 0)
        {
            throw new ArgumentException("A sort names at least one child.", nameof(order));
        }

        var body = new JsonObject
        {
            ["parent"] = Reference(parentId),
            ["sorting"] = new JsonArray(order.Select((child, index) => (JsonNode)new JsonObject
            {
                ["id"] = child.ToString("D"), ["sortOrder"] = index,
            }).ToArray()),
        };
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Put,
            "/umbraco/management/api/v1/document/sort", () => Body(body), cancellationToken, Fenced(fence)).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    public async Task<UmbracoWriteAck> MoveDocumentToRecycleBinAsync(Guid id, UmbracoFence? fence = null, CancellationToken cancellationToken = default)
    {
        // Moving to the recycle bin sends no body; the document id in the path is all the request
        // needs besides the optional fence.
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Put,
            "/umbraco/management/api/v1/document/" + id.ToString("D") + "/move-to-recycle-bin", null, cancellationToken, Fenced(fence)).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    public async Task<UmbracoWriteAck> RestoreDocumentAsync(Guid id, Guid? parentId, UmbracoFence? fence = null, CancellationToken cancellationToken = default)
    {
        var body = new JsonObject { ["target"] = Reference(parentId) };
        // Restoring goes through the recycle-bin path rather than the document path, with the
        // target parent in the body.
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Put,
            "/umbraco/management/api/v1/recycle-bin/document/" + id.ToString("D") + "/restore", () => Body(body), cancellationToken, Fenced(fence)).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    public Task<UmbracoDocumentType> GetDocumentTypeAsync(Guid id, CancellationToken cancellationToken = default)
        => Get<UmbracoDocumentType>("/umbraco/management/api/v1/document-type/" + id.ToString("D"), cancellationToken);

    public async Task<UmbracoWriteAck> DeleteDocumentAsync(Guid id, UmbracoFence? fence = null, CancellationToken cancellationToken = default)
    {
        // Delete sends no body; when a fence is given it still adds the expected-revision header.
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Delete,
            "/umbraco/management/api/v1/document/" + id.ToString("D"), null, cancellationToken, Fenced(fence)).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    // --- Data types ---

    public Task<UmbracoDataType> GetDataTypeAsync(Guid id, CancellationToken cancellationToken = default)
        => Get<UmbracoDataType>("/umbraco/management/api/v1/data-type/" + id.ToString("D"), cancellationToken);

    /// <summary>
    /// A batch read by ids whose answer has the paged shape; Ids rejects a null or empty set first.
    /// </summary>
    public Task<UmbracoPaged<UmbracoDataType>> GetDataTypesAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
    {
        Ids(ids);
        return Get<UmbracoPaged<UmbracoDataType>>(
            "/umbraco/management/api/v1/data-type/batch" + UmbracoQuery.Of(("id", ids)), cancellationToken);
    }

    public Task<UmbracoPaged<UmbracoDataTypeItem>> FilterDataTypesAsync(string editorAlias, int skip, int take, CancellationToken cancellationToken = default)
    {
        // The editor alias must contain something besides whitespace; paging is checked after it.
        ArgumentException.ThrowIfNullOrWhiteSpace(editorAlias);
        Paging(skip, take);
        return Get<UmbracoPaged<UmbracoDataTypeItem>>(
            "/umbraco/management/api/v1/filter/data-type" + UmbracoQuery.Of(
                ("editorAlias", editorAlias), ("skip", skip), ("take", take)), cancellationToken);
    }

    /// <summary>Writes a data type back whole: its name, editor aliases and configuration values.</summary>
    public async Task UpdateDataTypeAsync(UmbracoDataType dataType, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataType);
        // The id goes only into the path, while the body carries the name, both aliases and the
        // configuration values.
        var body = new JsonObject
        {
            ["name"] = dataType.Name,
            ["editorAlias"] = dataType.EditorAlias,
            ["editorUiAlias"] = dataType.EditorUiAlias ?? "",
            ["values"] = new JsonArray(dataType.Values.Select(v => (JsonNode)new JsonObject
            {
                // Each value's raw JSON text is parsed again into a new JsonNode, so the body
                // holds its own node tree for every configuration value.
                ["alias"] = v.Alias, ["value"] = JsonNode.Parse(v.Value.GetRawText()),
            }).ToArray()),
        };
        // The answer is not read and no acknowledgement is returned; the task completes once the
        // channel's send completes, and no fence is sent.
        await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Put,
            "/umbraco/management/api/v1/data-type/" + dataType.Id.ToString("D"), () => Body(body), cancellationToken).ConfigureAwait(false);
    }

    // --- Media ---

    public Task<UmbracoMediaType> GetMediaTypeAsync(Guid id, CancellationToken cancellationToken = default)
        => Get<UmbracoMediaType>("/umbraco/management/api/v1/media-type/" + id.ToString("D"), cancellationToken);

    /// <remarks><paramref name="documentTypes"/>, when any are given, narrows the search to
    /// those document types.</remarks>
    public Task<UmbracoPaged<UmbracoDocumentItem>> SearchDocumentsAsync(
        string query, Guid? parentId, IReadOnlyCollection<Guid>? documentTypes, int skip, int take, CancellationToken cancellationToken = default)
    {
        // The search text must contain something besides whitespace.
        ArgumentException.ThrowIfNullOrWhiteSpace(query);
        Paging(skip, take);
        return Get<UmbracoPaged<UmbracoDocumentItem>>(
            "/umbraco/management/api/v1/item/document/search" + UmbracoQuery.Of(
                ("query", query), ("parentId", parentId), ("allowedDocumentTypes", documentTypes is { Count: > 0 } ? documentTypes : null),
                ("skip", skip), ("take", take)), cancellationToken);
    }

    /// <summary>What references <paramref name="id"/>. <paramref name="media"/> picks
    /// whether the id names a media item or a document.</summary>
    public Task<UmbracoPaged<UmbracoReferenceItem>> GetReferencedByAsync(Guid id, bool media, int skip, int take, CancellationToken cancellationToken = default)
    {
        Paging(skip, take);
        return Get<UmbracoPaged<UmbracoReferenceItem>>(
            Root + (media ? "/media/" : "/document/") + id.ToString("D") + "/referenced-by" + UmbracoQuery.Of(
                ("skip", skip), ("take", take)), cancellationToken);
    }

    /// <summary>
    /// Media tree reads mirror the document tree reads above: root and children are paged,
    /// ancestors are a plain list.
    /// </summary>
    public Task<UmbracoPaged<UmbracoMediaTreeItem>> GetMediaTreeRootAsync(int skip, int take, CancellationToken cancellationToken = default)
    {
        Paging(skip, take);
        return Get<UmbracoPaged<UmbracoMediaTreeItem>>(
            "/umbraco/management/api/v1/tree/media/root" + UmbracoQuery.Of(("skip", skip), ("take", take)), cancellationToken);
    }

    public Task<UmbracoPaged<UmbracoMediaTreeItem>> GetMediaTreeChildrenAsync(Guid parentId, int skip, int take, CancellationToken cancellationToken = default)
    {
        Paging(skip, take);
        return Get<UmbracoPaged<UmbracoMediaTreeItem>>(
            "/umbraco/management/api/v1/tree/media/children" + UmbracoQuery.Of(("parentId", parentId), ("skip", skip), ("take", take)), cancellationToken);
    }

    public Task<IReadOnlyList<UmbracoMediaTreeItem>> GetMediaTreeAncestorsAsync(Guid descendantId, CancellationToken cancellationToken = default)
        => Get<IReadOnlyList<UmbracoMediaTreeItem>>(
            "/umbraco/management/api/v1/tree/media/ancestors" + UmbracoQuery.Of(("descendantId", descendantId)), cancellationToken);

    public Task<UmbracoMedia> GetMediaAsync(Guid id, CancellationToken cancellationToken = default)
        => Get<UmbracoMedia>("/umbraco/management/api/v1/media/" + id.ToString("D"), cancellationToken);

    /// <summary>The URLs of many media items in one call.</summary>
    public Task<IReadOnlyList<UmbracoMediaUrls>> GetMediaUrlsAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
    {
        Ids(ids);
        return Get<IReadOnlyList<UmbracoMediaUrls>>(
            "/umbraco/management/api/v1/media/urls" + UmbracoQuery.Of(("id", ids)), cancellationToken);
    }

    /// <summary>A batch read like <see cref="GetMediaUrlsAsync"/>: the URLs of many
    /// documents in one call.</summary>
    public Task<IReadOnlyList<UmbracoDocumentUrls>> GetDocumentUrlsAsync(
        IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
    {
        // Same rules as the media batch: at least one id, all sent under "id".
        Ids(ids);
        return Get<IReadOnlyList<UmbracoDocumentUrls>>(
            "/umbraco/management/api/v1/document/urls" + UmbracoQuery.Of(("id", ids)), cancellationToken);
    }

    /// <summary>The URLs of resized renditions of many media items, at the given width,
    /// height and mode.</summary>
    public Task<IReadOnlyList<UmbracoMediaUrls>> GetResizeUrlsAsync(
        IReadOnlyCollection<Guid> ids, int width, int height, string mode = "Crop", CancellationToken cancellationToken = default)
    {
        Ids(ids);
        // Width and height must each be at least 1; the mode is passed as given, with "Crop" used
        // when the caller names none.
        System.ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        System.ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        return Get<IReadOnlyList<UmbracoMediaUrls>>(
            "/umbraco/management/api/v1/imaging/resize/urls" + UmbracoQuery.Of(
                ("id", ids), ("width", width), ("height", height), ("mode", mode)), cancellationToken);
    }

    /// <summary>Uploads a temporary file (multipart/form-data) under the caller's
    /// <paramref name="id"/> and returns that id.</summary>
    public async Task<Guid> UploadTemporaryFileAsync(
        Guid id, string fileName, Func<Stream> content, string contentType, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(fileName);
        ArgumentNullException.ThrowIfNull(content);

        // The multipart form is built inside the factory, so the caller's content function is
        // called each time the channel builds the request content.
        await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Post, "/umbraco/management/api/v1/temporary-file",
            () =>
            {
                var form = new System.Net.Http.MultipartFormDataContent
                {
                    { new System.Net.Http.StringContent(id.ToString("D")), "Id" },
                };
                // content() is called only here, when the form is built, so the stream is opened
                // when the request content is made, not when this method is called.
                var file = new System.Net.Http.StreamContent(content());
                // The caller's content type is set on the file part only; the form keeps its own
                // multipart content type.
                file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                form.Add(file, "File", fileName);
                return form;
            }, cancellationToken).ConfigureAwait(false);
        // The returned id is the one the caller passed in, not read from the server's answer,
        // which this method does not look at.
        return id;
    }

    public async Task<UmbracoWriteAck> CreateMediaAsync(UmbracoMediaCreate media, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(media);
        var body = new JsonObject
        {
            ["id"] = media.Id?.ToString("D"),
            ["parent"] = Reference(media.ParentId),
            ["mediaType"] = new JsonObject { ["id"] = media.MediaTypeId.ToString("D") },
            ["variants"] = Variants(media.Variants),
            ["values"] = Values(media.Values),
        };
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Post,
            "/umbraco/management/api/v1/media", () => Body(body), cancellationToken).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    /// <summary>Writes the variants and values back whole.</summary>
    public async Task<UmbracoWriteAck> UpdateMediaAsync(Guid id, UmbracoMediaUpdate media, UmbracoFence? fence = null, CancellationToken cancellationToken = default)
    {
        // The variants and values sent replace what the media item holds, and the optional fence
        // pins the revision this update was built on.
        ArgumentNullException.ThrowIfNull(media);
        var body = new JsonObject
        {
            ["variants"] = Variants(media.Variants),
            ["values"] = Values(media.Values),
        };
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Put,
            "/umbraco/management/api/v1/media/" + id.ToString("D"), () => Body(body), cancellationToken, Fenced(fence)).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    public async Task<UmbracoWriteAck> MoveMediaToRecycleBinAsync(Guid id, UmbracoFence? fence = null, CancellationToken cancellationToken = default)
    {
        // Like the document form, the media move to the recycle bin sends no body.
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Put,
            "/umbraco/management/api/v1/media/" + id.ToString("D") + "/move-to-recycle-bin", null, cancellationToken, Fenced(fence)).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    public async Task<UmbracoWriteAck> RestoreMediaAsync(Guid id, Guid? parentId, UmbracoFence? fence = null, CancellationToken cancellationToken = default)
    {
        var body = new JsonObject { ["target"] = Reference(parentId) };
        // Restore uses the recycle-bin media path and a target parent that Reference writes as
        // JSON null when none is given.
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Put,
            "/umbraco/management/api/v1/recycle-bin/media/" + id.ToString("D") + "/restore", () => Body(body), cancellationToken, Fenced(fence)).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    public async Task<UmbracoWriteAck> DeleteMediaAsync(Guid id, UmbracoFence? fence = null, CancellationToken cancellationToken = default)
    {
        var answer = await _channel.SendAsync(UmbracoApi.Management, HttpMethod.Delete,
            "/umbraco/management/api/v1/media/" + id.ToString("D"), null, cancellationToken, Fenced(fence)).ConfigureAwait(false);
        return UmbracoWriteAck.From(answer);
    }

    /// <summary>The media types allowed for a file extension; a leading dot is ignored.</summary>
    public Task<UmbracoPaged<UmbracoMediaTypeForFile>> GetMediaTypesForFileAsync(string fileExtension, int skip = 0, int take = 100, CancellationToken cancellationToken = default)
    {
        // TrimStart removes every leading dot, so ".jpg" and "..jpg" both go out as "jpg".
        System.ArgumentException.ThrowIfNullOrWhiteSpace(fileExtension);
        Paging(skip, take);
        return Get<UmbracoPaged<UmbracoMediaTypeForFile>>(
            "/umbraco/management/api/v1/item/media-type/allowed" + UmbracoQuery.Of(
                ("fileExtension", fileExtension.TrimStart('.')), ("skip", skip), ("take", take)), cancellationToken);
    }

    /// <summary>The configuration temporary files are held to.</summary>
    public Task<UmbracoTemporaryFileConfiguration> GetTemporaryFileConfigurationAsync(CancellationToken cancellationToken = default)
        => Get<UmbracoTemporaryFileConfiguration>("/umbraco/management/api/v1/temporary-file/configuration", cancellationToken);

    /// <summary>Reads a media file's bytes by its path on the installation's own origin;
    /// the path must start with exactly one '/'.</summary>
    public Task<byte[]> GetMediaFileAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // "/media/a.jpg" passes; "media/a.jpg" fails for lacking the slash, and "//host/a.jpg"
        // fails because a path starting with two slashes is a network-path reference that names a
        // host.
        if (!path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A media file is read from the installation's own origin: the path starts with one '/'.", nameof(path));
        }

        // The file read goes through the channel under the MediaFile API, not Management, and
        // answers raw bytes.
        return _channel.GetFileAsync(UmbracoApi.MediaFile, path, cancellationToken);
    }

    // --- internals ---

    private Task<T> Get<T>(string path, CancellationToken cancellationToken)
        => _channel.GetJsonAsync<T>(UmbracoApi.Management, path, cancellationToken);

    /// <summary>
    /// Serializes with the channel's shared Json options and labels the content with the given
    /// media type and charset utf-8.
    /// </summary>
    private static HttpContent Body(JsonNode body, string mediaType = "application/json")
        => new StringContent(body.ToJsonString(UmbracoHttpChannel.Json))
        {
            Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType) { CharSet = "utf-8" } },
        };

    /// <summary>
    /// A present Guid becomes {"id": "&lt;guid&gt;"}; null stays null, which the JSON object then
    /// holds as a JSON null.
    /// </summary>
    private static JsonObject? Reference(Guid? id)
        => id is Guid value ? new JsonObject { ["id"] = value.ToString("D") } : null;

    /// <summary>
    /// Shared by media create and update so both write variants as culture, segment and name in one
    /// shape.
    /// </summary>
    private static JsonArray Variants(IReadOnlyList<UmbracoVariantName> variants)
        => new(variants.Select(v => (JsonNode)new JsonObject
        {
            ["culture"] = v.Culture, ["segment"] = v.Segment, ["name"] = v.Name,
        }).ToArray());

    private static JsonArray Values(IReadOnlyList<UmbracoValueWrite> values)
        => new(values.Select(v => (JsonNode)new JsonObject
        {
            // DeepClone copies the caller's node because a JsonNode that already has a parent
            // cannot be attached to a second one; a null value is written as JSON null.
            ["alias"] = v.Alias, ["culture"] = v.Culture, ["segment"] = v.Segment,
            ["value"] = v.Value?.DeepClone(),
        }).ToArray());

    /// <summary>
    /// With a fence, the callback adds an "Ixrovik-Expected-Revision" header holding the fence's
    /// HeaderValue, added without format validation; without one it returns null and no header is
    /// added.
    /// </summary>
    private static Action<System.Net.Http.Headers.HttpRequestHeaders>? Fenced(UmbracoFence? fence)
        => fence is { } value
            ? headers => headers.TryAddWithoutValidation("Ixrovik-Expected-Revision", value.HeaderValue)
            : null;

    /// <summary>
    /// Skip may be 0 or more and take must be at least 1: skip -1 or take 0 each throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static void Paging(int skip, int take)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(skip);
        ArgumentOutOfRangeException.ThrowIfLessThan(take, 1);
    }

    /// <summary>
    /// Batch reads need at least one id: a null collection throws ArgumentNullException and an
    /// empty one ArgumentException.
    /// </summary>
    private static void Ids(IReadOnlyCollection<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count == 0)
        {
            throw new ArgumentException("At least one id.", nameof(ids));
        }
    }
}

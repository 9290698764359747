using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.ReadAuthority;

namespace Ixrovik.Contentful.Reader;

/// <summary>
/// One mount's view of the person item cache and the model cache: CMA calls are keyed by the
/// mount, the access mode and the credential each call is sent with, and what the writers and
/// the change feed learn is told to the caches for this mount alone.
/// </summary>
public sealed class ContentfulPersonItems
{
    private readonly Func<ContentfulMountIdentity> _mount;
    private readonly ContentfulReadAccessMode _access;
    private readonly Func<CmaCallContext?, string?> _credentialIdentityOf;

    public ContentfulPersonItems(
        ContentfulPersonItemCache cache,
        Func<ContentfulMountIdentity> mount,
        ContentfulReadAccessMode access,
        Func<CmaCallContext?, string?> credentialIdentityOf,
        ContentfulModelCache? modelCache = null)
    {
        Cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));
        _access = access;
        _credentialIdentityOf = credentialIdentityOf ?? throw new ArgumentNullException(nameof(credentialIdentityOf));
        Models = modelCache ?? new ContentfulModelCache();
    }

    public ContentfulPersonItemCache Cache { get; }

    public ContentfulModelCache Models { get; }

    /// <summary>The key a call's answers are held under; null when the call has no credential
    /// identity, so nothing read for it is shared.</summary>
    public ContentfulReadCacheKey? KeyOf(CmaCallContext? call)
    {
        if (call is null || _credentialIdentityOf(call) is not { } identity)
        {
            return null;
        }
        return new ContentfulReadCacheKey(_mount(), _access, call.Subject.SubjectId, identity);
    }

    /// <summary>The key a scoped read session's answers are held under on this mount.</summary>
    public ContentfulReadCacheKey KeyOf(ContentfulReadSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return new ContentfulReadCacheKey(_mount(), session.AccessMode, session.Subject.SubjectId, session.CredentialIdentity);
    }

    /// <summary>The document the call's reader holds display-fresh for the resource; null when
    /// the call has no credential identity, nothing is held, or the resource was not found.</summary>
    public JsonObject? DocumentFor(CmaCallContext? call, ContentfulResourceKind kind, string id)
        => KeyOf(call) is { } key && Cache.TryGet(key, kind, id) is { Found: true, Document: { } document }
            ? document
            : null;

    /// <summary>Holds an entry read as the key's delivery answer.</summary>
    public void Keep(ContentfulReadCacheKey key, string entryId, CmaEntry entry, string? contentTypeId = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Cache.Put(key, new ContentfulCachedItem(
            ContentfulResourceKind.Entry, entryId, true, DocumentOf(entryId, entry, contentTypeId),
            entry.Version, Cache.Time.GetUtcNow()));
    }

    /// <summary>Keeps an entry read as the caller's editing view.</summary>
    public void KeepEditingView(CmaCallContext? call, string entryId, CmaEntry entry, string? contentTypeId = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (KeyOf(call) is { } key)
        {
            Cache.KeepEditingView(key, entryId, entry.Version, DocumentOf(entryId, entry, contentTypeId));
        }
    }

    /// <summary>The caller's kept editing view at exactly the version, or null.</summary>
    public CmaEntry? EditingViewAt(CmaCallContext? call, string entryId, int version)
        => KeyOf(call) is { } key && Cache.TryGetEditingView(key, entryId, version) is { } document
            ? EntryOf(document)
            : null;

    /// <summary>The version of the caller's kept editing view while it lives, or null.</summary>
    public int? KeptVersionOf(CmaCallContext? call, string entryId)
        => KeyOf(call) is { } key ? Cache.KeptVersion(key, entryId) : null;

    /// <summary>An acknowledged entry write, with its content type, becomes the writer's copy.</summary>
    public void KeepWritten(CmaCallContext? call, string entryId, CmaEntry written, string? contentTypeId)
    {
        ArgumentNullException.ThrowIfNull(written);
        Cache.NoteWritten(KeyOf(call), _mount(), ContentfulResourceKind.Entry, entryId,
            DocumentOf(entryId, written, contentTypeId));
    }

    /// <summary>An entry write answered by the CMA becomes the writer's copy.</summary>
    public void NoteWritten(CmaCallContext? call, string entryId, CmaEntry written)
        => KeepWritten(call, entryId, written, null);

    /// <summary>A deletion: forgotten everywhere and held as not found for the deleter.</summary>
    public void NoteDeleted(ContentfulResourceKind kind, string id, CmaCallContext? call)
        => Cache.NoteDeleted(KeyOf(call), _mount(), kind, id);

    /// <summary>Every held copy of the resource, editing views included, is no longer true.</summary>
    public void NoteGone(ContentfulResourceKind kind, string id)
        => Cache.NoteDeleted(null, _mount(), kind, id);

    /// <summary>The resource changed elsewhere: its reads are asked again.</summary>
    public void NoteChangedElsewhere(ContentfulResourceKind kind, string id)
        => Cache.ForgetResource(_mount(), kind, id);

    /// <summary>The resource changed elsewhere to a known version: only older copies go.</summary>
    public void NoteChangedElsewhereAt(ContentfulResourceKind kind, string id, int version)
        => Cache.ForgetResourceOlderThan(_mount(), kind, id, version);

    /// <summary>Something was created elsewhere: listings and lookups are asked again.</summary>
    public void NoteCreatedElsewhere()
        => Cache.ForgetListings(_mount());

    /// <summary>Forgets what was read and modelled under the call's credential.</summary>
    public void Forget(CmaCallContext? call)
    {
        if (KeyOf(call) is { } key)
        {
            Cache.Forget(key);
            Models.Forget(key);
        }
    }

    /// <summary>Forgets the mount's reads, keeping editing views.</summary>
    public void ForgetReads()
        => Cache.ForgetReads(_mount());

    /// <summary>Forgets every copy and model held for the mount.</summary>
    public void ForgetEverything()
    {
        var mount = _mount();
        Cache.ForgetEverything(mount);
        Models.Forget(mount);
    }

    /// <summary>Whether any caller's copy of the resource is held.</summary>
    public bool Holds(ContentfulResourceKind kind, string id)
        => Cache.HoldsResource(_mount(), kind, id);

    /// <summary>
    /// An entry for the caller: the display-fresh held copy unless the call asks for a fresh
    /// read, else the CMA's answer, which is then held.
    /// </summary>
    public async Task<CmaEntry> ReadEntryAsync(
        ICmaGateway gateway, string entryId, CmaCallContext? call, CancellationToken cancellationToken,
        string? contentTypeId = null)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        var key = KeyOf(call);
        if (key is not null && call is { FreshRead: false }
            && Cache.TryGet(key, ContentfulResourceKind.Entry, entryId) is { Found: true, Document: { } held })
        {
            return EntryOf(held);
        }
        var entry = await gateway.GetEntryAsync(entryId, cancellationToken, call).ConfigureAwait(false);
        if (key is not null)
        {
            Keep(key, entryId, entry, contentTypeId);
        }
        return entry;
    }

    /// <summary>The content model the caller's credential reads, held per key.</summary>
    public Task<ContentfulModel> ModelAsync(
        ICmaGateway gateway, CmaCallContext? call, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        var key = KeyOf(call);
        return key is null
            ? ReadModelAsync(gateway, call, cancellationToken)
            : Models.GetAsync(key, () => ReadModelAsync(gateway, call, cancellationToken));
    }

    /// <summary>
    /// Whether the caller can open each target: a held resolution answers, else a point read
    /// does; a target the CMA denies or does not have is unreadable, and one whose read failed
    /// otherwise is left unanswered.
    /// </summary>
    public async Task<IReadOnlyDictionary<(ContentfulResourceKind Kind, string Id), bool?>> ResolveTargetsAsync(
        ICmaGateway gateway, CmaCallContext? call,
        IEnumerable<(ContentfulResourceKind Kind, string Id)> targets, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(targets);
        var key = KeyOf(call);
        var answers = new Dictionary<(ContentfulResourceKind Kind, string Id), bool?>();
        foreach (var target in targets.Distinct())
        {
            if (key is not null && Cache.TryGetResolution(key, target.Kind, target.Id) is { } held)
            {
                answers[target] = held.Readable;
                continue;
            }
            JsonObject? document;
            try
            {
                document = target.Kind == ContentfulResourceKind.Asset
                    ? AssetDocumentOf(target.Id, await gateway.GetAssetAsync(target.Id, cancellationToken, call).ConfigureAwait(false))
                    : DocumentOf(target.Id, await gateway.GetEntryAsync(target.Id, cancellationToken, call).ConfigureAwait(false), null);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                document = null;
            }
            catch (CmaForbiddenException)
            {
                document = null;
            }
            catch (HttpRequestException)
            {
                continue;
            }
            if (key is not null)
            {
                Cache.Resolve(key, new ContentfulTargetResolution(
                    target.Kind, target.Id, document is not null, document, Cache.Time.GetUtcNow()));
            }
            answers[target] = document is not null;
        }
        return answers;
    }

    /// <summary>The CMA entry a document carries.</summary>
    public static CmaEntry EntryOf(JsonObject document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var sys = document["sys"] as JsonObject
            ?? throw new HttpRequestException("CMA document has no sys object.");
        var version = ContentfulPersonItemCache.VersionOf(document)
            ?? throw new HttpRequestException("CMA document has no sys.version.");
        var fields = document["fields"] as JsonObject ?? [];
        return new CmaEntry(version, (JsonObject)fields.DeepClone(), DateOf(sys["updatedAt"]))
        {
            SysState = new CmaSysState(
                version,
                IntOf(sys["publishedVersion"]),
                DateOf(sys["publishedAt"]),
                IntOf(sys["archivedVersion"]))
            {
                PublicationUnknown = CmaSysState.MarksPublicationUnknown(sys),
            },
            CreatedAt = DateOf(sys["createdAt"]),
            SourceDocument = (JsonObject)document.DeepClone(),
        };
    }

    /// <summary>The cache identity of a credential: its linked id where it has one, else a
    /// fingerprint of its token, so the token itself is never a key.</summary>
    public static string IdentityOf(CmaCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        return credential.Reference.CredentialId is { } id
            ? "linked:" + id.ToString(CultureInfo.InvariantCulture)
            : "token:" + Fingerprint(credential.Token);
    }

    /// <summary>A short one-way fingerprint of a token.</summary>
    public static string Fingerprint(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token ?? string.Empty)))[..16]
            .ToLowerInvariant();

    private static async Task<ContentfulModel> ReadModelAsync(
        ICmaGateway gateway, CmaCallContext? call, CancellationToken cancellationToken)
    {
        var types = await ReadCollectionAsync(gateway, call, "content_types", cancellationToken).ConfigureAwait(false);
        var locales = await ReadCollectionAsync(gateway, call, "locales", cancellationToken).ConfigureAwait(false);
        // Editor interfaces are optional: a denied or missing list leaves the model without them.
        IReadOnlyList<JsonObject>? editors;
        try
        {
            editors = await ReadCollectionAsync(gateway, call, "editor_interfaces", cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            editors = null;
        }
        catch (CmaForbiddenException)
        {
            editors = null;
        }
        return ContentfulModel.Parse(types, locales, editors, DateTimeOffset.UtcNow);
    }

    private static async Task<IReadOnlyList<JsonObject>> ReadCollectionAsync(
        ICmaGateway gateway, CmaCallContext? call, string collection, CancellationToken cancellationToken)
    {
        var items = new List<JsonObject>();
        while (true)
        {
            List<KeyValuePair<string, string>> parameters = [new("limit", "1000")];
            if (items.Count > 0)
            {
                parameters.Add(new("skip", items.Count.ToString(CultureInfo.InvariantCulture)));
            }
            var page = await gateway.ReadDocumentAsync(
                new CmaDocumentRead(collection, null, parameters, CmaOperation.EntryRead),
                cancellationToken, call).ConfigureAwait(false);
            var rows = (page["items"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            items.AddRange(rows);
            var total = IntOf(page["total"]) ?? items.Count;
            if (rows.Count == 0 || items.Count >= total)
            {
                return items;
            }
        }
    }

    // The held form of an entry: the document the CMA sent, else one assembled from the entry,
    // carrying the content type link when it is known.
    private static JsonObject DocumentOf(string entryId, CmaEntry entry, string? contentTypeId)
    {
        var document = entry.SourceDocument?.DeepClone() as JsonObject
            ?? new JsonObject
            {
                ["sys"] = new JsonObject
                {
                    ["id"] = entryId,
                    ["type"] = "Entry",
                    ["version"] = entry.Version,
                },
                ["fields"] = entry.Fields.DeepClone(),
            };
        if (contentTypeId is not null && document["sys"] is JsonObject sys && sys["contentType"] is null)
        {
            sys["contentType"] = new JsonObject
            {
                ["sys"] = new JsonObject { ["type"] = "Link", ["linkType"] = "ContentType", ["id"] = contentTypeId },
            };
        }
        return document;
    }

    private static JsonObject AssetDocumentOf(string assetId, CmaAsset asset) => new()
    {
        ["sys"] = new JsonObject { ["id"] = assetId, ["type"] = "Asset", ["version"] = asset.Version },
        ["fields"] = asset.Fields.DeepClone(),
    };

    private static int? IntOf(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<int>(out var number) ? number : null;

    private static DateTimeOffset? DateOf(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var text)
           && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
               DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
}

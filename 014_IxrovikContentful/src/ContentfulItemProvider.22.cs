using Ixrovik.Content;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.Reader;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider
{
    /// <summary>
    /// The subject a write acts as, captured once before the write. With linked attribution the
    /// actor must be a verified person whose linked account resolves; otherwise the write is
    /// refused with the resolver's reason. Without it, the actor writes as given.
    /// </summary>
    private ActingSubject CaptureSubjectForWrite(ActingSubject? actor)
    {
        if (_options.RequiresLinkedUserAttribution)
        {
            if (actor is null || actor.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(actor.SubjectId))
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.IdentityUnknown,
                    "Contentful write refused because the acting identity is unknown. Sign in with a verified account and try again.");
            // Resolving only checks the link here; a refusal propagates with its own reason.
            LinkedUserCredentialResolver.Resolve(_options, _linkedTokenSource, actor, _logger);
        }

        return actor is null
            ? new ActingSubject(ActingSubjectKind.System, null, "contentful")
            : new ActingSubject(actor.Kind, actor.SubjectId, actor.UserName);
    }

    /// <summary>True while an announced change to the item has not been confirmed by a read.</summary>
    private bool IsStale(Guid itemId) => _staleNodes.ContainsKey(itemId);

    /// <summary>True when the snapshot records the item as archived.</summary>
    private bool IsArchived(Guid itemId) => _snapshot?.GetPublicationState(itemId)?.Archived == true;

    /// <summary>True when the provider still serves a loaded projection for the person's check.</summary>
    private bool RequireMounted(ActingSubject person)
    {
        ArgumentNullException.ThrowIfNull(person);
        return !_disposed && _snapshot is not null;
    }

    /// <summary>The publication a management answer reports, as the snapshot records it.</summary>
    private static ContentfulSpaceSnapshot.PublicationState ToPublication(CmaSysState sys) =>
        new(sys.PublishedVersion, sys.PublishedAt?.ToUniversalTime(), sys.Version, Archived: sys.ArchivedVersion is not null)
        {
            Unknown = sys.PublicationUnknown,
        };

    /// <summary>
    /// Brings the versions this provider delivered for the shown entries up to what the space now
    /// holds: the version index answers first, and an entry the index shows behind is read directly.
    /// </summary>
    private async Task RevalidateDeliveredEntriesAsync(
        IReadOnlyList<(Guid ItemId, ContentfulResourceKind Kind, string SysId)> shown, CancellationToken cancellationToken)
    {
        var delivered = shown
            .Where(item => item.Kind == ContentfulResourceKind.Entry && _deliveredVersions.ContainsKey(item.SysId))
            .Select(item => item.SysId)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (delivered.Count == 0 || _gateway is null)
            return;

        var context = new CmaCallContext(new ActingSubject(ActingSubjectKind.System, null, "shown items check"));
        var index = await IndexVersionsAsync(ContentfulResourceKind.Entry, delivered, context, cancellationToken).ConfigureAwait(false);
        foreach (var sysId in delivered)
        {
            if (!_deliveredVersions.TryGetValue(sysId, out var wanted))
                continue;
            var version = index is not null && index.TryGetValue(sysId, out var listed) && listed >= wanted
                ? listed
                : await ConsistentVersionAsync(ContentfulResourceKind.Entry, sysId, context, cancellationToken).ConfigureAwait(false);
            // An entry gone, archived or unreadable forgets its delivered version.
            NoteDeliveredVersion(sysId, version);
        }
    }

    /// <summary>
    /// Creates one entry of the request's template under its parent, with the request's item id
    /// as its sys id. The given fields (a copy's) come first; the derived name, slug, parent link
    /// and sort order and the request's initial fields go over them, and the stated cells over
    /// everything. The acknowledged fields are handed back, the entry is taken into the
    /// projection, and the receipt carries its first revision.
    /// </summary>
    private async Task<ContentCreationOutcome> CreateEntryAsync(
        ActingSubject actor,
        ContentTemplateRootCreateRequest request,
        JsonObject? fields,
        CancellationToken cancellationToken,
        JsonObject? stated = null,
        Action<JsonObject>? acknowledged = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        EnsureWritable();
        var snapshot = RequireEditableCoordinate(request.Parent);
        var subject = CaptureSubjectForWrite(actor);
        var parentId = request.Parent.Item.ItemId;
        EnsureAdmitted(actor, parentId);
        var parent = snapshot.GetNode(parentId)
            ?? throw Refuse(ContentOperationRefusalReason.InvalidRequest, $"Parent {parentId:B} is not part of the Contentful projection.");
        var contentType = snapshot.GetContentTypeForTemplate(request.TemplateId)
            ?? throw Refuse(ContentOperationRefusalReason.InvalidTemplate,
                $"Template {request.TemplateId:B} is not a Contentful content type of this store.");
        if (snapshot.GetNode(request.ItemId) is not null)
            throw Refuse(ContentOperationRefusalReason.DuplicateName, $"Item {request.ItemId:B} already exists in this store.");

        var derived = BuildCreationFields(snapshot, contentType, request.Name, parent, parentId);
        var merged = MergeInitialFields(snapshot, contentType, request, derived);
        var body = fields is null ? new JsonObject() : (JsonObject)fields.DeepClone();
        foreach (var (key, value) in merged)
            body[key] = value?.DeepClone();
        if (stated is not null)
        {
            foreach (var (key, value) in stated)
                body[key] = value?.DeepClone();
        }

        var entryId = request.ItemId.ToString("N");
        var created = await _gateway.CreateEntryAsync(
                entryId, contentType.Sys.Id, body, cancellationToken, new CmaCallContext(subject))
            .ConfigureAwait(false);
        acknowledged?.Invoke(created.Fields);
        AdmitUnloadedEntry(request.ItemId, entryId, created);
        NoteDeliveredVersion(entryId, created.Version);
        var coordinate = new ContentEditCoordinate(
            new ContentItemAddress(request.Parent.Item.StoreId, request.ItemId), request.Parent.Locale, ContentVersionRef.Current);
        return ContentCreationOutcome.Acknowledged(
            new ContentCreationReceipt(coordinate, request.Parent, ContentfulRevision.Issue(coordinate, entryId, created)));
    }

    /// <summary>
    /// Reads the space's editor interfaces (field help texts and groups) and gives each content
    /// type its own; when none can be read the types carry none and the reason is kept for the
    /// health details.
    /// </summary>
    private async Task AttachEditorInterfacesAsync(IReadOnlyList<CdaContentType> contentTypes, CancellationToken cancellationToken)
    {
        CmaEditorInterfaceRead read;
        if (_gateway is null)
        {
            read = CmaEditorInterfaceRead.NotRead("the mount has no management credential");
        }
        else
        {
            try
            {
                var items = await _gateway.GetEditorInterfacesAsync(cancellationToken,
                        new CmaCallContext(new ActingSubject(ActingSubjectKind.System, null, "contentful model load")))
                    .ConfigureAwait(false);
                read = items is null
                    ? CmaEditorInterfaceRead.NotRead("the management gateway reads no editor interfaces")
                    : CmaEditorInterfaceRead.Read(items);
            }
            catch (Exception exception) when (exception is CmaForbiddenException or CmaUnauthorizedException
                                                  or ContentOperationRefusedException or HttpRequestException)
            {
                read = CmaEditorInterfaceRead.NotRead(exception.Message);
            }
        }

        read.AttachTo(contentTypes);
        _editorInterfaceState = read.Reason;
    }

    /// <summary>Whether the loaded content model carries field help texts and groups.</summary>
    private string EditorInterfaceDetail(ContentfulSpaceSnapshot? snapshot)
    {
        if (snapshot is null)
            return "No content model is loaded.";
        if (_editorInterfaceState is { } reason)
            return "Not read (" + reason + "); fields show without help texts and groups.";
        var described = snapshot.ContentTypes.Count(type => type.EditorInterface is not null);
        return $"Read for {described} of {snapshot.ContentTypes.Count} content types.";
    }

    /// <summary>
    /// Starts, once, the watch that reads the space's locales every <see cref="LocaleCheckInterval"/>
    /// and reloads the model when they differ from the loaded ones; disposal stops it.
    /// </summary>
    private void StartLocaleWatch()
    {
        if (Interlocked.Exchange(ref _localeWatchStarted, 1) != 0)
            return;
        var stop = _localeWatchStop.Token;
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(LocaleCheckInterval, stop).ConfigureAwait(false);
                    var read = await _cdaGateway.GetLocalesAsync(stop).ConfigureAwait(false);
                    var loaded = _snapshot?.Locales;
                    if (loaded is not null
                        && !read.Select(locale => locale.Code).ToHashSet(StringComparer.Ordinal).SetEquals(loaded))
                        ScheduleModelReloadOfLocales();
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException)
                {
                    _logger.LogInformation("Contentful locales could not be checked ({Reason}); the next check tries again.",
                        exception.Message);
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>The space's Content Preview API this mount reads previews and GraphQL through.</summary>
    internal IContentfulPreviewApi SpacePreviewApi =>
        _spacePreview ?? throw new InvalidOperationException("This Contentful mount serves no Content Preview API.");

    /// <summary>
    /// The Contentful sys id behind an item and whether it is an asset: what the projection names
    /// or once named, else an asset id issued for it; null when none is known.
    /// </summary>
    internal async Task<(bool IsAsset, string SysId)?> SysIdOfAsync(Guid itemId, CancellationToken cancellationToken)
    {
        if (ResolvableIdOf(itemId) is { } known)
            return (known.Kind == ContentfulResourceKind.Asset, known.SysId);
        return await IssuedAssetSysIdAsync(itemId, cancellationToken).ConfigureAwait(false) is { } asset
            ? (true, asset)
            : null;
    }

    internal sealed partial class ContentfulSlotEditor
    {
        /// <summary>A management link to the entry with the given id.</summary>
        private static JsonObject Link(string entrySysId) => new()
        {
            ["sys"] = new JsonObject
            {
                ["type"] = "Link",
                ["linkType"] = "Entry",
                ["id"] = entrySysId,
            },
        };

        /// <summary>
        /// Removes the locale's key, matched exactly and ignoring case as Own reads it, so no
        /// differently cased twin is left behind.
        /// </summary>
        private static void RemoveKey(JsonObject byLocale, string locale)
        {
            foreach (var key in byLocale.Select(pair => pair.Key)
                         .Where(key => string.Equals(key, locale, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                byLocale.Remove(key);
            }
        }

        /// <summary>The refusal for a one-entry slot that already shows a value.</summary>
        private static ContentOperationRefusedException Occupied(string fieldId, JsonNode shown) =>
            new(ContentOperationRefusalReason.Conflict,
                shown is JsonObject { } link && link["sys"]?["id"] is JsonValue id
                    ? $"Slot '{fieldId}' already holds entry '{id}'; remove it before placing another."
                    : $"Slot '{fieldId}' already holds a value; remove it before placing another.");
    }
}

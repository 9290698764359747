/*
 * Performs version-checked writes and reads on Contentful entries behind the provider's content
 * items: conditional delete with an optional root backup, the editable snapshot, field save,
 * rename, rename from a retained editing view, move and plain delete. Every method first resolves
 * the space snapshot and node from the coordinate, and each write turns the caller's revision
 * string into an integer version with ContentfulRevision.Require. Field writes go through
 * SaveConditionalFields as a dictionary keyed by field id and locale, and deletes go through
 * _coordinator.DeleteEntryAsync, which drives the caller's callbacks. For a backed-up delete,
 * those callbacks capture the published state and the same-response CMA entry, and
 * CaptureEntryRoot turns them into a ContentRootBackup. CMA version conflicts surface as
 * ContentRevisionConflictException in both delete paths.
 */
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Microsoft.Extensions.Logging;
using Ixrovik.Contentful.Mapping;
using Ixrovik.Contentful.Reader;
using Ixrovik.Content;
using Ixrovik.Contentful.Preview;
using Ixrovik.Integrations.Kit;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement, IContentfulPublishingStatement, IDisposable,
    IContentfulHierarchyReadStatement, IContentfulHierarchyWriteStatement, IContentfulCreationStatement,
    IContentfulLocalesStatement, IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement,
    IContentfulCurrentEntries
{
    /// <summary>
    /// Deletes the entry only if its revision still matches, with no child pages. When
    /// CaptureRootBackup is set, it also returns a backup built from the entry the coordinator
    /// read. The backup and capture locals are filled by callbacks while DeleteEntryAsync runs, so
    /// they are only meaningful after that await.
    /// </summary>
    public async Task<ContentConditionalDeleteReceipt> DeleteAsync(
        ActingSubject actor,
        ContentConditionalDeleteRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Both the snapshot and the entry node must resolve before anything else runs, so an
        // unknown or non-entry item is refused before any network call.
        ContentfulSpaceSnapshot snapshot = RequireEditableCoordinate(request.Coordinate);
        ContentfulSpaceSnapshot.Node node = RequireEntryNode(
            actor,
            snapshot,
            request.Coordinate.Item.ItemId);
        string entryId = node.EntrySysId;
        // The integer returned here is the CMA version that the coordinator uses as the condition
        // for the delete.
        int expected = ContentfulRevision.Require(
            request.ExpectedRevision,
            request.Coordinate,
            entryId);
        // The child check runs once, before the subject is resolved and before the delete starts,
        // so it sees the hierarchy only as it is at this moment.
        if (await HasChildPagesAsync(actor, node.Id, cancellationToken).ConfigureAwait(false))
        {
            throw UnsupportedBackup(
                "Contentful has no cascading delete; move or delete child pages first. " +
                "Descendant races are not protected.");
        }
        ActingSubject subject = RequireConditionalSubject(actor);
        // Both stay null unless the coordinator invokes the matching callbacks; a null backup in
        // the receipt means no backup was requested or none was produced.
        ContentRootBackup? backup = null;
        ContentfulCapture? capture = null;

        void AcknowledgeDelete(CmaEntry pair) =>
            ApplyConditionalAcknowledgement(
                request.Coordinate.Item.ItemId,
                entryId,
                pair);
        // This reads capture when it runs, not when it is declared, so the backup carries restore
        // state only if captureState has already run inside the coordinator.
        void CaptureBackup(CmaEntry pair) =>
            backup = CaptureEntryRoot(snapshot, request.Coordinate, entryId, pair, capture);
        // This checks the CMA entry against the original revision string rather than the parsed
        // integer, so the entry's incarnation is verified as well as its version.
        void RequireAdmitted(CmaEntry pair) =>
            ContentfulRevision.RequireIncarnation(request.ExpectedRevision, pair);

        try
        {
            // Captured while the entry is exactly where it is; the delete unpublishes as its own step, so the capture can have no other passenger. A failure to capture is a loud refusal: the product's delete confirmation never faces an invisible "is this recoverable?".
            Func<CmaEntry, CmaCallContext, CancellationToken, Task>? captureState =
                request.CaptureRootBackup
                    ? async (pair, context, token) =>
                        capture = await CapturePublishedStateAsync(entryId, pair, context, token)
                    : null;
            // The arguments are positional: passing null for the backup or capture callback
            // switches that step off, so both are null exactly when CaptureRootBackup is false.
            await _coordinator
                .DeleteEntryAsync(
                    entryId,
                    subject,
                    expected,
                    AcknowledgeDelete,
                    cancellationToken,
                    request.CaptureRootBackup ? CaptureBackup : null,
                    RequireAdmitted,
                    captureState);
            // The warning text appears only when a backup exists and the capture ended as
            // DraftOnly. A complete capture, or no capture at all, leaves the message null.
            return new ContentConditionalDeleteReceipt(
                request,
                new ContentConditionalWriteReceipt(
                    request.Coordinate,
                    null,
                    true,
                    null,
                    backup is not null && capture?.State == ContentfulRestoreState.DraftOnly
                        ? "Undo will bring this entry back only as a draft: its published version " +
                          "cannot be captured completely, so the publication is not restored."
                        : null),
                backup);
        }
        catch (CmaEntryDeletePartialFailureException failure)
        {
            // The revision reported to the caller is built from the entry the failed delete left
            // unpublished, so the caller holds a revision for that intermediate state rather than
            // the stale expected one.
            throw new ContentDeletePartialFailureException(
                request.Coordinate.Item,
                ContentfulRevision.Acknowledged(
                    request.Coordinate,
                    entryId,
                    failure.UnpublishedEntry,
                    request.ExpectedRevision),
                failure);
        }
        catch (CmaVersionConflictException)
        {
            // The CMA conflict is replaced by the product-level conflict without passing it on as
            // the inner exception.
            throw new ContentRevisionConflictException();
        }
    }

    /// <summary>
    /// Distinguishes a published state that can be enumerated, an unpublished one, and an unreadable one.
    /// Refusing at every incomplete read would make the product's delete backup unreachable for every
    /// entry referencing a draft-only asset or deleted schema, which is the common case.
    /// </summary>
    private async Task<ContentfulCapture?> CapturePublishedStateAsync(
        string entryId,
        CmaEntry pair,
        CmaCallContext context,
        CancellationToken cancellationToken)
    {
        // A missing content type link yields the empty string rather than null, so CaptureAsync
        // always receives a non-null id.
        string contentTypeId = ResourceValue<string>(
                pair.SourceDocument?["sys"],
                "contentType", "sys", "id")
            ?? "";
        ContentfulCapture capture = await ContentfulPublishedCapture
            .CaptureAsync(
                _gateway,
                entryId,
                contentTypeId,
                pair,
                context,
                cancellationToken)
            .ConfigureAwait(false);
        // A DraftOnly result is logged with its reason and still returned, so the delete proceeds
        // and the receipt later explains the limitation.
        if (capture.State == ContentfulRestoreState.DraftOnly)
        {
            _logger.LogInformation(
                "Contentful entry {Entry}: the delete keeps a draft-only capture ({Reason}).",
                entryId,
                capture.IncompleteReason);
        }
        return capture;
    }

    /// <summary>
    /// Builds the undo record for a deleted entry from one CMA response. It checks the response's
    /// provenance, converts every bound field value per locale into the product's string form, and
    /// serializes the raw resource plus any published capture as the backup's source. Any
    /// representational gap throws ProviderUnsupported instead of producing a partial backup.
    /// </summary>
    private ContentRootBackup CaptureEntryRoot(
        ContentfulSpaceSnapshot snapshot,
        ContentEditCoordinate coordinate,
        string entryId,
        CmaEntry pair,
        ContentfulCapture? capture = null)
    {
        JsonObject document = pair.SourceDocument;
        ContentfulStoreBinding store = StoreBinding;
        JsonObject? sys = document?["sys"] as JsonObject;
        // The sys block must name this entry, be of type Entry, carry the same version as the
        // pair, sit in the bound space and environment, and have fields deep-equal to pair.Fields.
        // A null SourceDocument makes sys null and fails here, which is why document! below is
        // only reached with a document.
        if (sys is null ||
            ResourceValue<string>(sys, "id") != entryId ||
            ResourceValue<string>(sys, "type") != "Entry" ||
            ResourceValue<int>(sys, "version") != pair.Version ||
            ResourceValue<string>(sys, "space", "sys", "id") != store.SpaceId ||
            ResourceValue<string>(sys, "environment", "sys", "id") !=
                store.ConcreteEnvironmentId ||
            !JsonNode.DeepEquals(document!["fields"], pair.Fields))
        {
            throw UnsupportedBackup(
                "A faithful delete backup requires a complete same-response CMA entry with exact store, " +
                "identity and version provenance.");
        }
        string? contentTypeId = ResourceValue<string>(
            sys,
            "contentType",
            "sys",
            "id");
        // The entry's current content type must still map to the node's template. If the type
        // changed after the snapshot was taken, the snapshot's field bindings would describe the
        // wrong schema.
        if (string.IsNullOrEmpty(contentTypeId) ||
            snapshot.GetNode(coordinate.Item.ItemId)?.TemplateId !=
                ContentfulIds.Template(contentTypeId))
        {
            throw UnsupportedBackup(
                "The current CMA content type is not represented by the bound entry schema; reload " +
                "before deletion.");
        }

        // Every snapshot locale is seeded with an empty map, so a locale with no stored values
        // still appears in the backup. Keys use ordinal comparison, matching the ordering applied
        // at the end.
        Dictionary<string, Dictionary<Guid, string>> locales = snapshot.Locales.ToDictionary(
            locale => locale,
            _ => new Dictionary<Guid, string>(),
            StringComparer.Ordinal);
        // Entry and asset references become product Guids, and asset URLs embed the asset Guid in
        // N format, i.e. 32 hex digits without hyphens.
        var context = new FieldValueContext
        {
            ResolveEntry = id => ContentfulIds.Entry(id),
            ResolveAsset = id => ContentfulIds.Asset(id),
            AssetUrl = id => $"/-/media/{ContentfulIds.Asset(id):N}.ashx"
        };
        foreach (KeyValuePair<string, JsonNode?> persistedField in pair.Fields)
        {
            // The field's Guid is derived from the content type id and the field key, which is the
            // same id the snapshot's bindings are looked up by.
            Guid fieldId = ContentfulIds.TemplateField(contentTypeId, persistedField.Key);
            ContentfulSpaceSnapshot.ContentfulFieldBinding? binding =
                snapshot.GetFieldBinding(fieldId);
            // An unbound field is tolerated only when its value is an object and the content type
            // declares that key as Omitted; it is then left out of the backup. The trailing false
            // covers a content type the snapshot cannot find.
            if (binding is null && persistedField.Value is JsonObject &&
                (snapshot.GetContentTypeForTemplate(ContentfulIds.Template(contentTypeId))
                     ?.Fields.Any(declared =>
                         declared.Id == persistedField.Key && declared.Omitted) ??
                 false))
            {
                continue;
            }
            // Any other unbound field, a binding from another content type, or a non-object value
            // such as a bare scalar or null refuses the whole backup.
            if (binding is null ||
                binding.ContentTypeId != contentTypeId ||
                persistedField.Value is not JsonObject values)
            {
                throw UnsupportedBackup(
                    "The current CMA entry contains a field without a faithful bound-schema backup " +
                    "representation.");
            }
            foreach (KeyValuePair<string, JsonNode?> localized in values)
            {
                // Empty or whitespace locale keys are refused rather than stored under a blank
                // locale.
                if (string.IsNullOrWhiteSpace(localized.Key))
                {
                    throw UnsupportedBackup(
                        "The CMA entry contains an invalid locale coordinate.");
                }
                // A locale the snapshot does not list is still kept, added on demand, so no stored
                // value is dropped.
                if (!locales.TryGetValue(localized.Key, out Dictionary<Guid, string>? target))
                {
                    locales.Add(localized.Key, target = new Dictionary<Guid, string>());
                }
                // The raw JSON value is converted to a JsonElement and then to the product's
                // string form using the bound field's definition and the reference context above.
                target.Add(
                    fieldId,
                    FieldMapper.MapValue(
                        binding.Field,
                        JsonSerializer.SerializeToElement(localized.Value),
                        context));
            }
        }

        // This projection is used only for its Header and ParentId; the empty field selection
        // keeps it minimal, and its revision is issued from the same pair that was validated.
        ContentEditableSnapshot current = snapshot.ProjectEditable(
            coordinate,
            entryId,
            pair,
            Array.Empty<Guid>(),
            ContentfulRevision.Issue(coordinate, entryId, pair));
        // The source records the format tag, the store, space, environment and entry coordinates,
        // and a deep copy of the resource, so later changes to the pair's document cannot alter
        // the stored backup.
        var source = new JsonObject
        {
            ["format"] = "contentful-root-v1",
            ["storeId"] = store.StoreId,
            ["spaceId"] = store.SpaceId,
            ["environmentId"] = store.ConcreteEnvironmentId,
            ["entryId"] = entryId,
            ["resource"] = document.DeepClone()
        };
        // restoreState is recorded only when a capture exists, and publishedFields only when the
        // capture produced a JSON object of published values.
        if (capture is not null)
        {
            source["restoreState"] = ContentfulPublishedCapture.Spelling(capture.State);
            if (capture.PublishedFields is JsonObject publishedFields)
            {
                source["publishedFields"] = publishedFields.DeepClone();
            }
        }
        // Locales are ordered ordinally so the backup's locale order is deterministic. Each locale
        // holds a single version numbered 0 containing its mapped field values.
        return new ContentRootBackup(
            coordinate.Item,
            current.Header,
            current.ParentId,
            Guid.Empty,
            new Dictionary<Guid, string>(),
            locales
                .OrderBy(locale => locale.Key, StringComparer.Ordinal)
                .Select(locale => new ContentRootBackupLocale(
                    locale.Key,
                    new Dictionary<Guid, string>(),
                    new[]
                    {
                        new ContentRootBackupVersion(0, locale.Value)
                    }))
                .ToArray(),
            source.ToJsonString());
    }

    /// <summary>
    /// Used beyond backups as well, for example by the plain delete's child-page check in the other
    /// overload, to refuse with ProviderUnsupported.
    /// </summary>
    private static ContentOperationRefusedException UnsupportedBackup(string reason)
        => new(ContentOperationRefusalReason.ProviderUnsupported, reason);

    /// <summary>
    /// Walks the path one object property at a time; any step that is not a JsonObject turns the
    /// node into null. With sys = {contentType:{sys:{id:"page"}}} and the path contentType, sys,
    /// id, it returns "page". A missing or mistyped leaf returns default(T), which for int is 0.
    /// </summary>
    private static T? ResourceValue<T>(JsonNode? node, params string[] path)
    {
        foreach (string segment in path)
        {
            node = node is JsonObject child ? child[segment] : null;
        }
        return node is JsonValue value && value.TryGetValue(out T? typed)
            ? typed
            : default;
    }

    /// <summary>
    /// Produces the edit view for an item, falling back to a display-only view instead of failing
    /// when the actor's credentials cannot write. It returns null only when the snapshot has no
    /// node for the item.
    /// </summary>
    public async Task<ContentEditableSnapshot?> GetEditableSnapshotAsync(
        ActingSubject actor,
        ContentEditCoordinate coordinate,
        IReadOnlyCollection<Guid> selectedFieldIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selectedFieldIds);
        ContentfulSpaceSnapshot snapshot = RequireEditableCoordinate(coordinate);
        ActingSubject? subject = null;
        ContentOperationRefusedException? credentialRefusal = null;
        try
        {
            // Only the three identity and permission reasons are deferred; any other refusal
            // propagates at once.
            subject = CaptureSubjectForWrite(actor);
        }
        catch (ContentOperationRefusedException refusal)
            when (refusal.Reason is ContentOperationRefusalReason.IdentityUnknown or
                ContentOperationRefusalReason.IdentityNotLinked or
                ContentOperationRefusalReason.NotPermitted)
        {
            credentialRefusal = refusal;
        }

        // Binding validation and admission run even after a credential refusal, so an inactive
        // binding or a non-admitted actor still throws instead of degrading to display-only.
        await ValidateActiveBindingAsync(cancellationToken).ConfigureAwait(false);
        EnsureAdmitted(actor, coordinate.Item.ItemId);

        ContentfulSpaceSnapshot.Node? node = snapshot.GetNode(coordinate.Item.ItemId);
        if (node is null)
        {
            return null;
        }

        string? entryId = node.EntrySysId;
        if (entryId is null)
        {
            return DisplayOnly(
                actor,
                snapshot,
                coordinate,
                selectedFieldIds,
                "This projection is not a persistently editable Contentful entry.");
        }
        if (credentialRefusal is not null)
        {
            return DisplayOnly(
                actor,
                snapshot,
                coordinate,
                selectedFieldIds,
                credentialRefusal.Message);
        }

        try
        {
            // Reaching this line means no credential refusal was recorded, so subject was set by
            // CaptureSubjectForWrite above.
            CmaEntry pair = await _gateway
                .GetEntryAsync(
                    entryId,
                    cancellationToken,
                    new CmaCallContext(subject));
            return snapshot.ProjectEditable(
                coordinate,
                entryId,
                pair,
                selectedFieldIds,
                ContentfulRevision.TryIssue(coordinate, entryId, pair));
        }
        catch (ContentOperationRefusedException refusal) when
            (refusal.Reason is ContentOperationRefusalReason.IdentityUnknown or
                ContentOperationRefusalReason.IdentityNotLinked or
                ContentOperationRefusalReason.NotPermitted)
        {
            // The root explains the blank credential/session condition; keep ordinary navigation usable.
            return DisplayOnly(actor, snapshot, coordinate, selectedFieldIds, refusal.Message);
        }
        catch (CmaUnauthorizedException)
        {
            // A CMA rejection of the credential also degrades to display-only, with a reconnect
            // hint instead of an exception.
            return DisplayOnly(
                actor,
                snapshot,
                coordinate,
                selectedFieldIds,
                "The management credential was rejected; reconnect the Contentful account.");
        }
    }

    /// <summary>
    /// Translates product field changes into CMA values keyed by field id and locale. Non-localized
    /// fields always go to the snapshot's default locale, whatever locale the coordinate names.
    /// Because the dictionary indexer overwrites, two changes landing on the same key keep only the
    /// last: two edits to a non-localized title from an fr coordinate both map to the default
    /// locale, and the second wins.
    /// </summary>
    public async Task<ContentConditionalWriteReceipt> SaveAsync(
        ActingSubject actor,
        ContentConditionalSaveRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ContentfulSpaceSnapshot snapshot = RequireEditableCoordinate(request.Coordinate);
        ContentfulSpaceSnapshot.Node node = RequireEntryNode(
            actor,
            snapshot,
            request.Coordinate.Item.ItemId);
        int expected = ContentfulRevision.Require(
            request.ExpectedRevision,
            request.Coordinate,
            node.EntrySysId);

        var fields =
            new Dictionary<(string Id, string Locale), JsonNode?>();
        foreach (ContentFieldChange change in request.Fields)
        {
            ContentfulSpaceSnapshot.ContentfulFieldBinding? binding =
                snapshot.GetFieldBinding(change.FieldId);
            // The binding must exist, be neither omitted nor disabled, and belong to the node's
            // own content type; anything else refuses the whole save before any write.
            if (binding is null || binding.Field.Omitted || binding.Field.Disabled ||
                ContentfulIds.Template(binding.ContentTypeId) != node.TemplateId)
            {
                throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.ProviderUnsupported,
                    "The selected field has no writable persisted Contentful counterpart.");
            }
            string locale = binding.Field.Localized
                ? request.Coordinate.Locale
                : snapshot.DefaultLocale;
            // Entry and asset references are turned back into Contentful sys ids through the
            // snapshot's resolvers.
            fields[(binding.Field.Id, locale)] = FieldMapper.ToContentfulValue(
                binding.Field,
                change.Value,
                snapshot.ResolveEntrySysId,
                snapshot.ResolveAssetSysId);
        }

        return await SaveConditionalFields(
                actor,
                request.Coordinate,
                node.EntrySysId,
                expected,
                request.ExpectedRevision,
                fields,
                cancellationToken);
    }

    /// <summary>
    /// Writes the new name into the entry type's name field at the default locale only, under the
    /// same revision condition as a field save.
    /// </summary>
    public async Task<ContentConditionalWriteReceipt> RenameAsync(
        ActingSubject actor,
        ContentEditCoordinate coordinate,
        string name,
        string expectedRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ContentfulSpaceSnapshot snapshot = RequireEditableCoordinate(coordinate);
        ContentfulSpaceSnapshot.Node node = RequireEntryNode(
            actor,
            snapshot,
            coordinate.Item.ItemId);
        int expected = ContentfulRevision.Require(expectedRevision, coordinate, node.EntrySysId);
        CdaContentTypeField nameField = NameFieldOf(snapshot, node);
        return await SaveConditionalFields(
                actor,
                coordinate,
                node.EntrySysId,
                expected,
                expectedRevision,
                new Dictionary<(string Id, string Locale), JsonNode?>
                {
                    [(nameField.Id, snapshot.DefaultLocale)] = JsonValue.Create(name)
                },
                cancellationToken);
    }

    /// <summary>
    /// The person item's name edit, with the receipt the edit protocol renders: the pen comes back only
    /// in the same breath as its proof, and the superseded name exactly where the lined-out evidence
    /// belongs. The values are unsafe product content, which no Contentful span ever leaves; the
    /// capture reads the frozen editing authority in no request and indexes none of it.
    /// Only the person blade's edit takes this path: an entry without a retained authority (listing, or
    /// the store holds none) falls to the ordinary change, and any other header moves — a concurrent
    /// loaded edit — give the value to no authority at all.
    /// </summary>
    internal async Task<(
        ContentConditionalWriteReceipt Receipt,
        string PreviousName)?> RenameFromEditingViewAsync(
        ActingSubject actor,
        ContentEditCoordinate coordinate,
        string name,
        string expectedRevision,
        CancellationToken cancellationToken = default)
    {
        // A blank name throws, but every other unmet condition returns null: no PersonItems, a
        // blank revision, no retained view at this version, or no usable previous name. The caller
        // then takes the ordinary rename.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (PersonItems is null || string.IsNullOrWhiteSpace(expectedRevision))
        {
            return null;
        }
        ContentfulSpaceSnapshot snapshot = RequireEditableCoordinate(coordinate);
        ContentfulSpaceSnapshot.Node node = RequireEntryNode(
            actor,
            snapshot,
            coordinate.Item.ItemId);
        int expected = ContentfulRevision.Require(expectedRevision, coordinate, node.EntrySysId);
        ActingSubject subject = RequireConditionalSubject(actor);
        // The retained view is looked up for this subject, entry and exact expected version, so a
        // view from any other version is not used.
        CmaEntry? frozen = PersonItems.EditingViewAt(
            new CmaCallContext(subject),
            node.EntrySysId,
            expected);
        if (frozen is null)
        {
            return null;
        }
        CdaContentTypeField nameField = NameFieldOf(snapshot, node);
        // The previous name is read from the frozen entry at the name field's default locale; a
        // missing field, a non-object value or a non-string value all end in null.
        JsonValue? previous = (frozen.Fields[nameField.Id] as JsonObject)?[snapshot.DefaultLocale]
            as JsonValue;
        if (previous is null || !previous.TryGetValue(out string? previousName) ||
            string.IsNullOrWhiteSpace(previousName))
        {
            return null;
        }

        // Unlike RenameAsync, this passes the resolved subject and the frozen entry into the
        // conditional save.
        ContentConditionalWriteReceipt receipt = await SaveConditionalFields(
                actor,
                coordinate,
                node.EntrySysId,
                expected,
                expectedRevision,
                new Dictionary<(string Id, string Locale), JsonNode?>
                {
                    [(nameField.Id, snapshot.DefaultLocale)] = JsonValue.Create(name)
                },
                cancellationToken,
                subject,
                frozen)
            .ConfigureAwait(false);
        return (receipt, previousName);
    }

    /// <summary>
    /// The name field this binding's entry carries, or the product's conspicuous refusal. Throws
    /// rather than guesses.
    /// </summary>
    private CdaContentTypeField NameFieldOf(
        ContentfulSpaceSnapshot snapshot,
        ContentfulSpaceSnapshot.Node node)
    {
        // Picks the name field from the node's content type using the configured name field list,
        // and refuses instead of falling back to another field.
        CdaContentType contentType = snapshot.GetContentTypeForTemplate(node.TemplateId);
        return ContentfulNameRole.WrittenTo(contentType, _options.NameFields)
            ?? throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.ProviderUnsupported,
                "The entry type has no writable name field.");
    }

    /// <summary>
    /// Re-parents an entry by rewriting its configured parent reference field. The source and
    /// parent coordinates must both be editable, and the parent must be the content root or an
    /// entry-backed node.
    /// </summary>
    public async Task<ContentConditionalWriteReceipt> MoveAsync(
        ActingSubject actor,
        ContentMoveRequest request,
        string expectedRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ContentEditCoordinate coordinate = request.Source;
        ContentItemAddress parent = request.Parent.Item;
        ContentfulSpaceSnapshot snapshot = RequireEditableCoordinate(coordinate);
        RequireEditableCoordinate(request.Parent);
        ContentfulSpaceSnapshot.Node node = RequireEntryNode(
            actor,
            snapshot,
            coordinate.Item.ItemId);
        int expected = ContentfulRevision.Require(
            expectedRevision,
            coordinate,
            node.EntrySysId);
        CdaContentType contentType = snapshot.GetContentTypeForTemplate(node.TemplateId);
        CdaContentTypeField field = contentType.Fields
            .FirstOrDefault(field => field.Id == _options.ParentField &&
                !field.Omitted && !field.Disabled)
            ?? throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.ProviderUnsupported,
                "This entry has no persisted parent reference.");
        // Admission is checked for the parent item as well, not just the moved one.
        EnsureAdmitted(actor, parent.ItemId);
        ContentfulSpaceSnapshot.Node target = snapshot.GetNode(parent.ItemId)
            ?? throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.ProviderUnsupported,
                OutsideThisMount("The parent"));
        if (parent.ItemId != ContentfulIds.Root && target.EntrySysId is null)
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.ProviderUnsupported,
                "The parent must be a page or the content root.");
        }
        // The walk runs from the target up through ParentId until GetNode returns null. The set is
        // seeded with the moved node, so reaching it means the target lies beneath it. For A moved
        // under C, where C's parent is B and B's parent is A, adding A fails; moving a node under
        // itself fails on the first step.
        var descendants = new HashSet<Guid> { node.Id };
        for (ContentfulSpaceSnapshot.Node? cursor = target;
             cursor is not null;
             cursor = snapshot.GetNode(cursor.ParentId))
        {
            if (!descendants.Add(cursor.Id))
            {
                throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.ProviderUnsupported,
                    "A move cannot create a hierarchy cycle.");
            }
        }

        ActingSubject subject = RequireConditionalSubject(actor);
        await ValidateActiveBindingAsync(cancellationToken).ConfigureAwait(false);
        string? targetEntryId = target.EntrySysId;
        if (targetEntryId is not null)
        {
            // The target's entry is read through the CMA with the acting subject before the write;
            // its result is not used, so only what the call throws matters here.
            await _gateway
                .GetEntryAsync(
                    targetEntryId,
                    cancellationToken,
                    new CmaCallContext(subject));
        }
        // Moving to the root writes null, which clears the parent reference. Any other parent
        // becomes a Link to the target's entry id.
        JsonNode? value = parent.ItemId == ContentfulIds.Root
            ? null
            : new JsonObject
            {
                ["sys"] = new JsonObject
                {
                    ["type"] = "Link",
                    ["linkType"] = "Entry",
                    ["id"] = target.EntrySysId
                }
            };
        return await SaveConditionalFields(
                actor,
                coordinate,
                node.EntrySysId,
                expected,
                expectedRevision,
                new Dictionary<(string Id, string Locale), JsonNode?>
                {
                    [(field.Id, snapshot.DefaultLocale)] = value
                },
                cancellationToken,
                subject);
    }

    /// <summary>
    /// Revision-checked delete without any backup or capture: both capture callbacks are null, and
    /// a success returns a receipt marked as deleted.
    /// </summary>
    public async Task<ContentConditionalWriteReceipt> DeleteAsync(
        ActingSubject actor,
        ContentEditCoordinate coordinate,
        string expectedRevision,
        CancellationToken cancellationToken = default)
    {
        ContentfulSpaceSnapshot snapshot = RequireEditableCoordinate(coordinate);
        ContentfulSpaceSnapshot.Node node = RequireEntryNode(
            actor,
            snapshot,
            coordinate.Item.ItemId);
        int expected = ContentfulRevision.Require(
            expectedRevision,
            coordinate,
            node.EntrySysId);
        // The same child-page refusal as the backed-up delete, checked once before the coordinator
        // runs.
        if (await HasChildPagesAsync(actor, node.Id, cancellationToken).ConfigureAwait(false))
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.ProviderUnsupported,
                "Contentful has no cascading delete; move or delete child pages first. " +
                "Descendant races are not protected.");
        }
        ActingSubject subject = RequireConditionalSubject(actor);
        try
        {
            await _coordinator
                .DeleteEntryAsync(
                    node.EntrySysId,
                    subject,
                    expected,
                    pair => ApplyConditionalAcknowledgement(
                        coordinate.Item.ItemId,
                        node.EntrySysId,
                        pair),
                    cancellationToken,
                    null,
                    pair => ContentfulRevision.RequireIncarnation(
                        expectedRevision,
                        pair),
                    null);
            return new ContentConditionalWriteReceipt(coordinate, null, deleted: true);
        }
        catch (CmaEntryDeletePartialFailureException failure)
        {
            // As in the backed-up delete, the reported revision comes from the entry the partial
            // failure left unpublished.
            throw new ContentDeletePartialFailureException(
                coordinate.Item,
                ContentfulRevision.Acknowledged(
                    coordinate,
                    node.EntrySysId,
                    failure.UnpublishedEntry,
                    expectedRevision),
                failure);
        }
        catch (CmaVersionConflictException)
        {
            throw new ContentRevisionConflictException();
        }
    }
}

/*
 * Records and replays layout slot changes on a page entry, and adds a newly created or reused
 * block entry into a page slot. A slot change is kept as an opaque preimage: only cells whose
 * digest changed are recorded, then serialized as JSON, base64-encoded and prefixed. Decoding
 * accepts that form and an older legacy form, checks the page, store, entry and locale the
 * preimage belongs to, and then requires the current schema to still match each recorded slot.
 * PlannedRestoreUnlinks reads the same encoding leniently to count the block links a restore would
 * drop. The compound add runs validation, then entry creation or reuse, then one conditional slot
 * write, and reports its anticipated failures as a refusal before effects or as partial evidence
 * rather than throwing.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Operations;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider :
    IContentfulMediaUploadStatement,
    IContentfulPublishingStatement,
    IDisposable,
    IContentfulHierarchyReadStatement,
    IContentfulHierarchyWriteStatement,
    IContentfulCreationStatement,
    IContentfulLocalesStatement,
    IContentfulLayoutReadStatement,
    IContentfulLayoutWriteStatement
    , Ixrovik.Contentful.Preview.IContentfulCurrentEntries
{
    /// <summary>
    /// The rebuilt schema governs the preimage (ADR 0223.1): a slot the entry
    /// had in its layout must still exist with the same kind, and the current
    /// slots are returned to write the recorded cells back onto.
    /// </summary>
    private static Dictionary<string, CdaContentTypeField> RequireRecordedSchema(
        DecodedSlotPreimage recorded, IReadOnlyList<CdaContentTypeField> slots)
    {
        // Slots are keyed by id with ordinal comparison, and the same dictionary is returned so
        // callers can look up the current definition for each recorded cell; two slots sharing an
        // id would make ToDictionary throw an ArgumentException.
        var fields = slots.ToDictionary(slot => slot.Id, StringComparer.Ordinal);
        foreach (var cell in recorded.Cells)
        {
            // A recorded field that is missing from today's slots cannot be written back, so the
            // whole restore is refused rather than restoring only some of the cells.
            if (!fields.TryGetValue(cell.Field, out var slot))
            {
                throw new ContentWriteUnavailableException(
                    "The recorded slot preimage names a slot the page content type no longer has; " +
                    "refresh before restoring.");
            }

            // For a legacy preimage only localization is checked: its cells were decoded as
            // non-localized, so a slot that is now localized is refused. For the current format
            // both the localized flag and the single-or-many shape must match; for example, a slot
            // recorded as holding one link that now holds an array is refused.
            if (recorded.Legacy
                    ? slot.Localized
                    : slot.Localized != cell.Localized || SlotModel.HoldsOne(slot) != cell.HoldsOne)
            {
                throw new ContentWriteUnavailableException(recorded.Legacy
                    ? LegacyPreimageReason
                    : "Slot '" + cell.Field + "' changed its kind or its localization since this change was " +
                      "made; it cannot be undone here.");
            }
        }

        return fields;
    }

    /// <summary>
    /// Returns, for each recorded field, the entry ids the slot showed before the change, as Guids.
    /// Page ownership is resolved first, then the preimage is decoded against that entry's sys id
    /// and checked against the current schema, so any mismatch throws before any links are
    /// produced.
    /// </summary>
    internal IReadOnlyDictionary<string, IReadOnlyList<Guid>> SlotPreimageLinks(
        ActingSubject actor, ContentEditCoordinate page, string opaquePreimage)
    {
        var (_, node, _, slots) = RequireSlotOwner(actor, page);
        var recorded = DecodeSlotPreimage(opaquePreimage, page, node.EntrySysId);
        RequireRecordedSchema(recorded, slots);
        var links = new Dictionary<string, IReadOnlyList<Guid>>(StringComparer.Ordinal);
        foreach (var cell in recorded.Cells)
        {
            // The recorded Shown list is used when present; otherwise the links are read from the
            // raw before value using the recorded single-or-many shape. Legacy cells have no Shown
            // list, so they always take the second path, and a later cell for the same field
            // overwrites an earlier one.
            links[cell.Field] = (cell.Shown ?? ContentfulSlotCells.LinksOf(cell.Before, cell.HoldsOne))
                .Select(ContentfulIds.Entry).ToList();
        }

        return links;
    }

    /// <summary>
    /// Builds the opaque string returned with a slot write. It holds one cell for each slot whose
    /// value at its cell locale differs between before and after, plus the origin and dependency
    /// digests needed to tell later whether the page has moved on.
    /// </summary>
    private static string EncodeSlotPreimage(
        ContentEditCoordinate page, string entryId, ContentfulSlotLocales locales,
        IReadOnlyList<CdaContentTypeField> slots, JsonObject before, JsonObject after)
    {
        var cells = new List<SlotPreimageCell>();
        foreach (var slot in slots)
        {
            var locale = locales.CellLocale(slot); // a non-localized slot keys on the default
            var beforeDigest = ContentfulSlotCells.Digest(before, slot, locale);
            var afterDigest = ContentfulSlotCells.Digest(after, slot, locale);
            // Equal digests mean the write did not touch this slot, so no cell is recorded; a
            // preimage of an unchanged page therefore has an empty cell list.
            if (string.Equals(beforeDigest, afterDigest, StringComparison.Ordinal))
            {
                continue;
            }

            // Resolving both sides captures each value's origin and origin locale, its linked sys
            // ids, and the other locales it depends on.
            var originBefore = ContentfulSlotCells.Resolve(before, slot, locales);
            var originAfter = ContentfulSlotCells.Resolve(after, slot, locales);
            // The raw before cell is copied with DeepClone so the preimage holds a detached node,
            // and present records whether the cell existed at all, which keeps an absent cell
            // apart from an empty one.
            var present = ContentfulSlotCells.TryGetRaw(before, slot.Id, locale, out var cell);
            // Dependencies equal to the cell's own locale (compared ignoring case) are dropped
            // because that cell is already covered by the before and after digests; each remaining
            // locale is stored with its digest taken from the matching side.
            cells.Add(new SlotPreimageCell(
                slot.Id, slot.Localized, SlotModel.HoldsOne(slot), locale,
                present, cell?.DeepClone(), afterDigest, originBefore.Origin, originBefore.OriginLocale,
                originBefore.SysIds.ToList(),
                [.. originBefore.Dependencies
                    .Where(dependency => !string.Equals(dependency, locale, StringComparison.OrdinalIgnoreCase))
                    .Select(dependency => new SlotPreimageDependency(
                        dependency, ContentfulSlotCells.Digest(before, slot, dependency)))],
                [.. originAfter.Dependencies
                    .Where(dependency => !string.Equals(dependency, locale, StringComparison.OrdinalIgnoreCase))
                    .Select(dependency => new SlotPreimageDependency(
                        dependency, ContentfulSlotCells.Digest(after, slot, dependency)))],
                [.. originAfter.SysIds]));
        }

        // The header binds the preimage to a store, item, entry and page locale, and
        // DecodeSlotPreimage checks all four before anything is restored.
        var preimage = new SlotPreimageV2(
            page.Item.StoreId, page.Item.ItemId, entryId, locales.PageLocale, cells);
        // The preimage is serialized as UTF-8 JSON and then base64 behind the current prefix; the
        // legacy prefix is only ever read, never written here.
        return SlotPreimagePrefix +
            Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(preimage));
    }

    /// <summary>
    /// Turns the opaque string back into cells. It refuses a string that is blank, longer than
    /// 1,048,576 characters, not recognised as a slot preimage, undecodable, or recorded for
    /// another page, store, entry or page language, and each refusal is a
    /// ContentWriteUnavailableException.
    /// </summary>
    private static DecodedSlotPreimage DecodeSlotPreimage(
        string opaquePreimage, ContentEditCoordinate page, string entryId)
    {
        // The length cap is checked before any base64 or JSON work, so an oversized string is
        // refused without being decoded.
        if (string.IsNullOrWhiteSpace(opaquePreimage) || opaquePreimage.Length > 1_048_576 ||
                !IsSlotPreimage(opaquePreimage))
        {
            throw new ContentWriteUnavailableException(
                "The recorded layout preimage is not a Contentful slot preimage.");
        }

        // The legacy prefix is tested first; any other accepted string is sliced as if it carried
        // the current prefix.
        var legacy = opaquePreimage.StartsWith(LegacySlotPreimagePrefix, StringComparison.Ordinal);
        var encoded = opaquePreimage[(legacy ? LegacySlotPreimagePrefix : SlotPreimagePrefix).Length..];
        DecodedSlotPreimage decoded;
        try
        {
            if (legacy)
            {
                // A literal JSON null deserializes to null and is refused here, as a missing cell
                // list is, through the JsonException path below.
                var v1 = JsonSerializer.Deserialize<SlotPreimageV1>(Convert.FromBase64String(encoded))
                    ?? throw new JsonException("empty");
                if (v1.Cells is null)
                {
                    throw new JsonException("empty");
                }

                // RequireSamePage runs inside the try, but it throws
                // ContentWriteUnavailableException, which the catch filter does not take, so its
                // own message reaches the caller.
                RequireSamePage(v1.Store, v1.Item, v1.Entry, page, entryId);
                // Legacy cells carry only a key and a raw value. They are mapped as non-localized
                // at the preimage's locale, holding one when the value is neither null nor a JSON
                // array, present when it is non-null, with an empty after digest, Own origin and
                // no dependency data.
                decoded = new DecodedSlotPreimage(true, null, [.. v1.Cells.Select(cell => new SlotPreimageCell(
                    cell.Key, false, cell.Value is not null and not JsonArray, v1.Locale, cell.Value is not null,
                    cell.Value, string.Empty, FieldValueOrigin.Own, null, null, null, null, null))]);
            }
            else
            {
                var v2 = JsonSerializer.Deserialize<SlotPreimageV2>(Convert.FromBase64String(encoded))
                    ?? throw new JsonException("empty");
                if (v2.Cells is null)
                {
                    throw new JsonException("empty");
                }

                RequireSamePage(v2.Store, v2.Item, v2.Entry, page, entryId);
                decoded = new DecodedSlotPreimage(false, v2.PageLocale, v2.Cells);
            }
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            // Bad base64 raises FormatException and malformed JSON raises JsonException; both
            // become a single unreadable refusal that keeps the cause as the inner exception.
            throw new ContentWriteUnavailableException(
                "The recorded layout preimage is unreadable.", exception);
        }

        // Only current-format preimages record the page locale, so a legacy one is accepted from
        // any locale; the comparison ignores case, so en-US and en-us match.
        if (!decoded.Legacy &&
            !string.Equals(decoded.PageLocale, page.Locale, StringComparison.OrdinalIgnoreCase))
        {
            throw new ContentWriteUnavailableException(
                "The recorded change was made in " + decoded.PageLocale +
                "; it can be undone only from the page in that language.");
        }

        return decoded;
    }

    /// <summary>
    /// Counts how many links to blockSysId a restore of this preimage would remove from the current
    /// entry fields. Unlike DecodeSlotPreimage, it does not check the page binding and does not
    /// throw on decode failures: a string that is not a preimage, or that fails to decode, yields
    /// 0.
    /// </summary>
    internal static int PlannedRestoreUnlinks(
        string opaquePreimage, string blockSysId, JsonObject current)
    {
        if (!IsSlotPreimage(opaquePreimage))
        {
            return 0;
        }

        var legacy = opaquePreimage.StartsWith(LegacySlotPreimagePrefix, StringComparison.Ordinal);
        try
        {
            var bytes = Convert.FromBase64String(opaquePreimage[(legacy ? LegacySlotPreimagePrefix : SlotPreimagePrefix).Length..]);
            // Both formats are projected to the same field, locale and before-value triple, and
            // all legacy cells share the preimage's single locale.
            System.Collections.Generic.IEnumerable<(string Field, string Locale, JsonNode? Before)> cells;
            if (!legacy)
            {
                var v2 = JsonSerializer.Deserialize<SlotPreimageV2>(bytes);
                // A null payload or a null cell list counts as no cells, so the result is 0 rather
                // than an error.
                cells = v2?.Cells is null
                    ? []
                    : v2.Cells.Select(cell => (cell.Field, cell.Locale, cell.Before));
            }
            else
            {
                var v1 = JsonSerializer.Deserialize<SlotPreimageV1>(bytes);
                cells = v1?.Cells is null
                    ? []
                    : v1.Cells.Select(cell => (cell.Key, v1.Locale, cell.Value));
            }

            var removes = 0;
            foreach (var (field, locale, before) in cells)
            {
                // The current value is read as fields[field][locale]; a missing field, a field
                // that is not an object, or a missing locale gives null, which contributes no
                // links.
                var node = current[field] is JsonObject environment &&
                    environment.TryGetPropertyValue(locale, out var value)
                        ? value
                        : null;
                var afterCount = ContentfulSlotCells.AllEntryLinks(node).Count(id => id == blockSysId);
                var beforeCount = ContentfulSlotCells.AllEntryLinks(before).Count(id => id == blockSysId);
                // Only surplus links count. For example, a block linked twice now and once in the
                // recorded before value adds 1, while having fewer links now than before adds 0
                // rather than a negative number.
                removes += Math.Max(0, afterCount - beforeCount);
            }

            return removes;
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            // Only decoding errors are swallowed here; any other exception propagates.
            return 0;
        }
    }

    /// <summary>
    /// All three must match: the item id, the store id compared ordinally, and the entry sys id
    /// compared ordinally, so a preimage recorded against an entry with a different sys id is
    /// refused.
    /// </summary>
    private static void RequireSamePage(
        string store, Guid item, string entry, ContentEditCoordinate page, string entryId)
    {
        if (item != page.Item.ItemId || !string.Equals(store, page.Item.StoreId, StringComparison.Ordinal) ||
            !string.Equals(entry, entryId, StringComparison.Ordinal))
        {
            throw new ContentWriteUnavailableException(
                "The recorded layout preimage belongs to another page, store or entry incarnation.");
        }
    }

    /// <summary>
    /// Creates a block entry, or reuses one from an earlier attempt, and appends a link to it in a
    /// page slot. It works in three phases: validation that writes nothing, the entry step, and one
    /// conditional page write. Failures up to and including the entry step leave the page
    /// untouched, while failures of the page write return partial evidence that keeps the creation
    /// receipt.
    /// </summary>
    internal async Task<ContentfulCompoundAddOutcome> AddComponentAndCreateBlockAsync(
        ActingSubject actor, ContentfulCompoundAddRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ContentfulSpaceSnapshot.Node node;
        CdaContentType blockType;
        ActingSubject subject;
        ContentfulSpaceSnapshot space;
        CdaContentType type;
        CdaContentTypeField slot;
        try
        {
            // The conditional subject is obtained up front because the later page write runs under
            // it.
            subject = RequireConditionalSubject(actor);
            (space, node, type, var slots) = RequireSlotOwner(actor, request.Page);
            // The request names the slot by its template field id, so each slot id is mapped
            // through ContentfulIds.TemplateField with the page type's sys id and compared; if
            // nothing matches, the add is refused as unsupported.
            slot = slots.FirstOrDefault(candidate =>
                    ContentfulIds.TemplateField(type.Sys.Id, candidate.Id) == request.SlotFieldId)
                ?? throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.ProviderUnsupported,
                    "The placeholder is not a reference-array slot of the page content type.");
            // The block type is looked up from the creation template, and a template that maps to
            // no content type in this space is refused as not permitted.
            blockType = space.GetContentTypeForTemplate(request.Creation.TemplateId)
                ?? throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.NotPermitted,
                    "The component type is not a Contentful content type of this store.");
            if (ContentfulSpaceSnapshot.IsPageType(blockType, _options))
            {
                // A page-typed component silently adopts the new page's owning
                // field (and its uniqueness identities come from owner field
                // one); such a "block" would read back as that other page.
                throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.NotPermitted,
                    $"'{blockType.Name}' is a page type and cannot be created as a component; " +
                    "link an existing page instead.");
            }
            // A null or empty accepted set means the slot does not restrict link types; otherwise
            // the block type's sys id has to be in the set.
            var accepted = SlotModel.LinkContentTypes(slot, StringComparer.Ordinal);
            if (accepted is { Count: > 0 } && !accepted.Contains(blockType.Sys.Id))
            {
                throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.NotPermitted,
                    $"Slot '{slot.Id}' does not accept '{blockType.Sys.Id}' entries.");
            }

            // A single-link slot is checked against the links it currently displays, and any
            // existing link refuses the add instead of being replaced.
            if (SlotModel.HoldsOne(slot))
            {
                var display = DisplayOnlySlots(actor, space, request.Page, type, [slot], string.Empty);
                if (display.Slots[0].Ids.Count > 0)
                {
                    throw new ContentOperationRefusedException(
                        ContentOperationRefusalReason.ProviderUnsupported,
                        "Slot '" + slot.Id + "' holds one component; remove it before placing another.");
                }
            }

            // The page-locale creation parent is exactly the provider's
            // creation (a block folder is one location and its type fixes one
            // folder at Current 0); any other address is refused outright.
            var expectedParent = new ContentEditCoordinate(
                new ContentItemAddress(StoreBinding.StoreId, ContentfulIds.BlocksFolder(blockType.Sys.Id)),
                request.Page.Locale, 0);
            if (!request.Creation.Parent.Equals(expectedParent))
            {
                throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.ProviderUnsupported,
                    $"A '{blockType.Sys.Id}' block is created in its blocks folder at the page locale " +
                    "(Current 0); the requested parent coordinate differs.");
            }

            // Refusing here turns the link phase into a definite page
            // refusal rather than an uncertain partial state.
            ContentfulRevision.Require(request.ExpectedPageRevision, request.Page, node.EntrySysId);
        }
        catch (ContentOperationRefusedException refusal)
        {
            // Each validation exception maps to a refusal reason: refusals keep their own reason,
            // read-only becomes ProviderUnsupported, and revision conflicts or unavailable writes
            // become StaleRevision.
            return ContentfulCompoundAddOutcome.RefusedBeforeEffects(refusal.Reason, refusal.Message);
        }
        catch (ContentReadOnlyException refusal)
        {
            return ContentfulCompoundAddOutcome.RefusedBeforeEffects(
                ContentOperationRefusalReason.ProviderUnsupported, refusal.Message);
        }
        catch (ContentRevisionConflictException exception)
        {
            return ContentfulCompoundAddOutcome.RefusedBeforeEffects(
                ContentOperationRefusalReason.StaleRevision,
                "The page expectation does not name this exact page entry: " + exception.Message);
        }
        catch (ContentWriteUnavailableException exception)
        {
            return ContentfulCompoundAddOutcome.RefusedBeforeEffects(
                ContentOperationRefusalReason.StaleRevision, exception.Message);
        }

        // The Guid in its N form (32 hex digits, no hyphens) is the entry id used both for the
        // slot link and in messages.
        var entryId = request.Creation.ItemId.ToString("N");
        ContentCreationReceipt receipt;
        if (request.Reuse is { } reuse)
        {
            // A linked reuse receipt from an earlier attempt of this exact
            // compound add: the entry stays where it was and only the slot
            // link is (re)attempted.
            try
            {
                // Reuse checks the earlier entry against the block type and the owning page sys id
                // (the explicit owner if one is given, otherwise the page entry) before the slot
                // write is attempted.
                await RequireReusableBlockAsync(
                    request, reuse, blockType, request.OwnerPageSysId ?? node.EntrySysId,
                    subject, cancellationToken).ConfigureAwait(false);
            }
            catch (ContentOperationRefusedException refusal)
            {
                return ContentfulCompoundAddOutcome.RefusedBeforeEffects(refusal.Reason, refusal.Message);
            }
            catch (ContentWriteUnavailableException exception)
            {
                return ContentfulCompoundAddOutcome.RefusedBeforeEffects(
                    ContentOperationRefusalReason.StaleRevision, exception.Message);
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as a refusal here because nothing has been written to the
                // page yet.
                return ContentfulCompoundAddOutcome.RefusedBeforeEffects(
                    ContentOperationRefusalReason.StaleRevision,
                    "The operation was cancelled before the block was linked.");
            }

            receipt = reuse;
        }
        else
        {
            ContentCreationOutcome entryOutcome;
            try
            {
                // The entry is created with its owner field already set, in the space's default
                // locale, to the owning page sys id, so the new block names its page from
                // creation.
                entryOutcome = await CreateEntryAsync(
                    actor, request.Creation, null, cancellationToken,
                    ContentfulOwnership.OwnerCells(
                        blockType, _options.OwnerField, request.OwnerPageSysId ?? node.EntrySysId,
                        space.DefaultLocale),
                    null).ConfigureAwait(false);
            }
            catch (ContentOperationRefusedException refusal)
            {
                return ContentfulCompoundAddOutcome.RefusedBeforeEffects(refusal.Reason, refusal.Message);
            }
            catch (ContentReadOnlyException refusal)
            {
                return ContentfulCompoundAddOutcome.RefusedBeforeEffects(
                    ContentOperationRefusalReason.ProviderUnsupported, refusal.Message);
            }
            catch (ContentWriteUnavailableException exception)
            {
                return ContentfulCompoundAddOutcome.RefusedBeforeEffects(
                    ContentOperationRefusalReason.StaleRevision, exception.Message);
            }
            catch (OperationCanceledException)
            {
                return ContentfulCompoundAddOutcome.RefusedBeforeEffects(
                    ContentOperationRefusalReason.StaleRevision,
                    "The operation was cancelled before the block creation was dispatched.");
            }

            // An unacknowledged creation, or one without a receipt, stops here. The page has not
            // been touched, so pageWriteOutcomeUnknown is false and no receipt is passed on.
            if (!entryOutcome.IsAcknowledged || entryOutcome.Receipt is null)
            {
                var evidence = entryOutcome.PartialEvidence
                    ?? new ContentCreationPartialEvidence(request.Creation.Parent,
                        "The creation route returned no closed outcome.");
                return ContentfulCompoundAddOutcome.PartialOrUncertain(new ContentfulCompoundAddPartialEvidence(
                    request,
                    $"Block entry '{entryId}' ({blockType.Sys.Id}) creation is partial or uncertain; " +
                    "the page slot was not touched and the page expectation was not consumed. " +
                    evidence.Reason, evidence, creationReceipt: null, pageWriteOutcomeUnknown: false, null, false));
            }

            receipt = entryOutcome.Receipt;
        }

        // alreadyPlaced holds the exact exception thrown inside the editor callback, so the catch
        // below can tell it apart from any other refusal raised by MutateSlotsAsync.
        ContentOperationRefusedException? alreadyPlaced = null;
        ContentfulSlotWriteResult write;
        int insertedPosition;
        try
        {
            write = await MutateSlotsAsync(actor, request.Page, request.ExpectedPageRevision,
                editor =>
                {
                    // The slot cell is matched by the request's slot field id, the same key used
                    // to check the acknowledged result after the write.
                    var current = editor.After.First(cell => cell.FieldId == request.SlotFieldId);
                    var identity = request.Creation.ItemId;
                    // A slot that already links this item id is not written again. The refusal
                    // message records the link's index; for example, position 2 means it is the
                    // third link.
                    if (current.Ids.Contains(identity))
                    {
                        // No new page revision: the before and after refusal is the
                        // observation.
                        alreadyPlaced = new ContentOperationRefusedException(
                            ContentOperationRefusalReason.DuplicateName,
                            $"Block entry '{entryId}' is already linked in slot '{slot.Id}' " +
                            $"at position {current.Ids.ToList().IndexOf(identity)}; nothing is retried or compensated.");
                        throw alreadyPlaced;
                    }

                    // Inserting at the current count appends the block as the last link of the
                    // slot.
                    editor.Insert(slot.Id, current.Ids.Count, entryId);
                },
                cancellationToken, subject).ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException refusal) when (ReferenceEquals(refusal, alreadyPlaced))
        {
            // The slot already contained the block (this attempt or an earlier
            // attempt of the same add linked it): no second entry, no second
            // link, and the same page expectation still applies to a later
            // explicit link.
            return ContentfulCompoundAddOutcome.RefusedBeforeEffects(refusal.Reason, refusal.Message);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A definite rejection is any conflict, refusal, read-only, unavailable, unauthorized,
            // forbidden or rate-limit exception, or an HttpRequestException with a 4xx status; the
            // property pattern applies only to HttpRequestException. Anything else, including a
            // 5xx or a missing status, is treated as an unknown outcome.
            var linkRejected = exception is ContentRevisionConflictException or
                ContentOperationRefusedException or ContentReadOnlyException or
                ContentWriteUnavailableException or CmaUnauthorizedException or CmaForbiddenException or
                CmaRateLimitException or HttpRequestException
                {
                    StatusCode: >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError
                };
            // A revision conflict carries the page revision and the conflict kind that stopped the
            // link, and these become the stop reported to the caller.
            var stoppedByLink = exception as ContentRevisionConflictException;
            ContentfulLinkStop? stoppedBy = stoppedByLink is null
                ? null : new ContentfulLinkStop(stoppedByLink.CurrentRevision, stoppedByLink.Kind);
            var observed = false;
            var observation = string.Empty;
            if (!linkRejected)
            {
                // Only an unanswered — or 5xx — write earns a read-back. The
                // fresh page may or may not show the link; neither confirms
                // it. A definite "not linked" lets the statement state a stop,
                // so the operator's one later `--expect-page-revision` hop lands.
                var linked = await ProbeLinkAsync(request.Page, node.EntrySysId, type, slot,
                    request.Creation.ItemId, subject, cancellationToken).ConfigureAwait(false);
                // A fresh read showing no link yields a structural stop at the revision just read.
                if (linked is { Linked: false })
                {
                    stoppedBy = new ContentfulLinkStop(linked.Revision,
                        ContentRevisionConflictKind.Structural);
                    observation = " A fresh read of the page afterwards shows the slot without the block: " +
                        "it was not linked.";
                }
                else if (linked is { Linked: true })
                {
                    // observed only records that the read showed the block; the outcome stays
                    // partial either way.
                    observed = true;
                    observation = " A fresh read of the page afterwards shows the block in the slot, " +
                        "which does not confirm the link.";
                }
                else
                {
                    observation = " The page could not be read afterwards to tell.";
                }
            }

            // The wording depends on whether this attempt created the entry or reused one from an
            // earlier attempt.
            var created = request.Reuse is null
                ? "was created as a draft (creation receipt retained)"
                : "(made by an earlier attempt of this add)";
            var evidence = $"Block entry '{entryId}' ({blockType.Sys.Id}) {created} but linking it into " +
                $"slot '{slot.Id}' " +
                $"{(linkRejected ? "was rejected by CMA before any page change" : "did not return an " +
                    "interpretable acknowledgement; the page may or may not have changed")}: " +
                $"{exception.Message}.{observation} " +
                "The original page expectation was not consumed by an acknowledged write. " +
                "Nothing was retried or compensated; the block remains in the blocks folder.";
            // Logged at error level with the entry id, the page item id, the slot, and whether the
            // link was refused or uncertain.
            _logger.LogError(exception,
                "Contentful compound add: entry {SysId} created but page {Page} slot '{Slot}' link {Outcome}.",
                entryId, request.Page.Item.ItemId, slot.Id,
                linkRejected ? "refused" : "uncertain");
            // The partial evidence keeps the creation receipt with its coordinate and revision,
            // and marks the page write as unknown exactly when the failure was not a definite
            // rejection.
            return ContentfulCompoundAddOutcome.PartialOrUncertain(new ContentfulCompoundAddPartialEvidence(
                request, evidence, new ContentCreationPartialEvidence(
                    request.Creation.Parent, evidence,
                    receipt.CreatedCoordinate, receipt.ExpectedRevision),
                receipt, pageWriteOutcomeUnknown: !linkRejected, stoppedBy, observed));
        }

        // The acknowledged write's after state is checked rather than trusted: the created item id
        // must appear in the requested slot.
        var after = write.After.First(cell => cell.FieldId == request.SlotFieldId);
        var afterIds = after.Ids.ToList();
        insertedPosition = afterIds.IndexOf(request.Creation.ItemId);
        // An acknowledged write whose slot lacks the block is reported as partial, with the page
        // write outcome marked unknown.
        if (insertedPosition < 0)
        {
            var evidence = $"The page PUT was acknowledged, but the acknowledged slot '{slot.Id}' " +
                $"does not contain the created block '{entryId}'. Inspect the page and the blocks folder.";
            return ContentfulCompoundAddOutcome.PartialOrUncertain(new ContentfulCompoundAddPartialEvidence(
                request,
                evidence, new ContentCreationPartialEvidence(
                    request.Creation.Parent, evidence,
                    receipt.CreatedCoordinate, receipt.ExpectedRevision), receipt, pageWriteOutcomeUnknown: true, null, false));
        }

        // Success carries the page write receipt, the creation receipt, the slot preimage for
        // undo, the block's index and the slot length after the write (for example, index 3 of 4
        // when appended to three links), and whether any slot cell existed before the write.
        return ContentfulCompoundAddOutcome.Acknowledged(new ContentfulCompoundAddResult(
            request, write.Receipt, receipt, write.Preimage, insertedPosition, afterIds.Count,
            ContentWriteGuarantee.ConditionalSteps, write.Before.Any(cell => cell.Present), write.After));
    }
}

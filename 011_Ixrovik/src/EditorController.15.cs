/*
 * Serves the editor's version history for one content item: it lists a page of versions, reads the
 * fields one version holds, and restores a version as the item's draft. All three endpoints first
 * call VersionHistoryTarget. It checks the request, loads the item, builds its contract reference,
 * checks access and finds the version history extension. Its result carries either an HTTP Error,
 * a ready body Answer when no history can be offered, or the History extension with the reference
 * and person to call it with. Refusals from the extension go into the body through RefusalOf. A
 * restore also needs a live edit session and the revision the editor shows, and it is written to
 * Ixrovik's history afterwards.
 */
namespace Ixrovik;

using System.Web.SessionState;
using System.Web.Http;
using System.Web.Mvc;
using System.Net;
using System.Collections.Concurrent;
using Content;
using Content.Contracts;
using Content.Security;
using Models;
using Operations;
using Serialization;
using Settings;
using HtmlAgilityPack;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Extensions;
using Extensions.Revisions;

public partial class EditorController : BaseController
{
    /// <summary>
    /// Lists one page of an item's version history. Refusals are answered in the
    /// body, never the status line.
    /// </summary>
    [System.Web.Mvc.HttpGet]
    public async Task<ActionResult> VersionHistory(
        [FromUri] string store,
        [FromUri] Guid? itemId,
        [FromUri] string language,
        [FromUri] int? version,
        [FromUri] int? page,
        [FromUri] int? pageSize)
    {
        // Authorization comes before any parameter check, so an unauthorized caller gets a bare
        // 401 and learns nothing about the request.
        if (!IsAuthorized()) return new HttpUnauthorizedResult();

        // Missing values default to the first page of 20 entries, so a request with no paging
        // parameters gets page 0, size 20.
        var pageAndSize = (page: page ?? 0,
                           pageSize: pageSize ?? 20);

        // CheckPage signals bad values with ArgumentOutOfRangeException, which becomes a 400. Any
        // other exception it throws is not caught here and propagates.
        try { VersionHistoryPage.CheckPage(pageAndSize.page, pageAndSize.pageSize); }
        catch (ArgumentOutOfRangeException)
        {
            return ErrorResult(HttpStatusCode.BadRequest,
                "page counts from 0, pageSize is 1 to " + 100
                + ", and a page lies within the first " + int.MaxValue + " versions");
        }

        // The target is read in a fixed order: an Error wins, then a prepared Answer (History is
        // null), and only then is the extension called.
        var target = VersionHistoryTarget(store, itemId, language, version, write: false);
        if (target.Error != null) return target.Error;
        // No History means the store offers no history (Offered false) or this person has none (an
        // unauthorized refusal). Either way it is a normal JSON body, not an error status.
        if (target.History == null) return JsonResult(target.Answer);

        // The list is asked for the person who was resolved, so the extension can refuse or filter
        // for that person.
        var history = await target.History.ListAsync(
            target.Reference, target.Person, pageAndSize.page, pageAndSize.pageSize);
        // A refusal from the extension still says Offered true, because the store does keep
        // history. Only the refusal reason tells the editor why nothing is listed.
        if (history.Refusal != null)
            return JsonResult(new VersionHistoryOfferResponse { Offered = true, Refusal = RefusalOf(history.Refusal) });

        // SavedAt is converted to UTC and written in the round-trip "o" format with the invariant
        // culture, so the server's locale and offset never change the text. ToArray builds the
        // entries before serialization.
        return JsonResult(new VersionHistoryListResponse
        {
            Offered = true,
            Total = history.Total,
            Page = history.Page,
            PageSize = history.PageSize,
            Entries = history.Entries.Select(entry => new VersionHistoryEntryResponse
            {
                VersionId = entry.VersionId,
                SavedAt = entry.SavedAt.UtcDateTime.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                SavedBy = entry.SavedBy,
                IsCurrentDraft = entry.IsCurrentDraft,
                IsCurrentPublished = entry.IsCurrentPublished,
                KeptWhenReplaced = entry.KeptWhenReplaced
            }).ToArray()
        });
    }

    /// <summary>
    /// The fields and values one version holds, so the editor can open it for
    /// comparison or reading. Refusals are answered in the body.
    /// </summary>
    [System.Web.Mvc.HttpGet]
    public async Task<ActionResult> VersionHistoryValues(
        [FromUri] string store,
        [FromUri] Guid? itemId,
        [FromUri] string language,
        [FromUri] int? version,
        [FromUri] string versionId)
    {
        if (!IsAuthorized()) return new HttpUnauthorizedResult();

        // versionId must be non-blank and at most 200 characters. A longer value is rejected with
        // the same "required" message.
        if (string.IsNullOrWhiteSpace(versionId) || versionId.Length > 200)
            return ErrorResult(HttpStatusCode.BadRequest, "versionId is required");

        // write is false here, so only read rights are checked. Viewing an old version needs no
        // write access.
        var target = VersionHistoryTarget(store, itemId, language, version, write: false);
        if (target.Error != null) return target.Error;
        if (target.History == null) return JsonResult(target.Answer);

        var values = await target.History.ReadAsync(target.Reference, versionId, target.Person);
        if (values.Refusal != null)
            return JsonResult(new VersionHistoryOfferResponse { Offered = true, VersionId = values.VersionId, Refusal = RefusalOf(values.Refusal) });

        return JsonResult(new VersionHistoryValuesResponse
        {
            Offered = true,
            VersionId = values.VersionId,
            ItemName = values.ItemName,
            Fields = values.Fields.Select(field => new VersionHistoryFieldResponse
            {
                FieldId = field.FieldId,
                Name = field.Name,
                Value = field.Value,
                SharedByLanguages = field.SharedByLanguages
            }).ToArray()
        });
    }

    /// <summary>
    /// Brings one version back as the draft of the item. Refusals are answered in
    /// the body. When the current draft holds changes that the content source
    /// keeps no version of, the restore asks before it replaces them, unless it is
    /// confirmed with <c>ReplaceUnkeptDraft</c>. A restore that asks is not
    /// recorded. The answer's <c>historyRecorded</c> tells whether Ixrovik's
    /// history recorded the restore.
    /// </summary>
    [System.Web.Mvc.HttpPost]
    public async Task<ActionResult> RestoreVersion([FromBody] VersionRestoreRequest request)
    {
        if (!IsAuthorized()) return new HttpUnauthorizedResult();

        // Only the body and versionId are checked here. The store, itemId and language named in
        // the message are checked later by VersionHistoryTarget, which returns its own 400.
        if (request == null
            || string.IsNullOrWhiteSpace(request.VersionId)
            || request.VersionId.Length > 200)
        {
            return ErrorResult(HttpStatusCode.BadRequest, "store, itemId, language and versionId are required");
        }

        // SessionId is nullable, and both null and Guid.Empty count as missing.
        if (request.SessionId == null || request.SessionId == Guid.Empty)
            return ErrorResult(HttpStatusCode.BadRequest, "sessionId is required");

        // The expected revision becomes the RevisionToken that RestoreAsync compares against. A
        // stale editor then gets the Conflict outcome instead of overwriting newer changes.
        if (string.IsNullOrWhiteSpace(request.ExpectedRevision) || request.ExpectedRevision.Length > 1000)
            return ErrorResult(HttpStatusCode.BadRequest,
                "expectedRevision is required: a version is restored over the revision the editor shows");

        // GetOrAddSession creates a session for an unknown id. IsValidSession then decides whether
        // it may still act, so a revoked session stops the restore before the item is even loaded.
        var session = _sessions.GetOrAddSession(request.SessionId.Value);
        if (!IsValidSession(session)) return SessionRevokedResult();

        // write true adds the Write right and locale writability to the access checks.
        var target = VersionHistoryTarget(request.Store, request.ItemId, request.Language, request.Version, write: true);
        if (target.Error != null) return target.Error;
        if (target.History == null) return JsonResult(target.Answer);

        // Unless the request confirms, an unkept draft stops here with a "confirm" outcome.
        // Nothing is restored and nothing is recorded. This costs one extra ListAsync call before
        // the restore.
        if (!request.ReplaceUnkeptDraft && await ReplacesUnkeptDraftAsync(target))
            return JsonResult(new VersionRestoreMessageResponse { Outcome = "confirm", Message = UnkeptDraftConfirmation });

        // CancellationToken.None means the restore is not cancelled if the HTTP request is
        // aborted.
        var restored = await target.History.RestoreAsync(target.Reference,
            request.VersionId, RevisionToken.From(request.ExpectedRevision), target.Person, CancellationToken.None);

        // A null or unknown outcome matches none of the type patterns and falls to default, so the
        // editor is told the result is uncertain rather than failed.
        switch (restored.Outcome)
        {
            case MutationOutcome.Succeeded succeeded:
                // The receipt's warnings are copied into a list so a history warning can be
                // appended.
                var warnings = succeeded.Receipt.Warnings.ToList();
                // The history is written only after a confirmed success. If writing fails, the
                // restore is not undone; the failure only adds a warning.
                var historyWarning = RecordVersionRestore(target, session, request.VersionId, restored);
                if (historyWarning != null) warnings.Add(historyWarning);
                // Revision is null when the receipt carries no new revision. HistoryRecorded is
                // true exactly when RecordVersionRestore returned no warning.
                return JsonResult(new VersionRestoredResponse
                {
                    Outcome = "restored",
                    Revision = succeeded.Receipt.NewRevision?.Value,
                    Warnings = warnings.ToArray(),
                    HistoryRecorded = historyWarning == null
                });
            case MutationOutcome.Rejected rejected:
                return JsonResult(new VersionRestoreMessageResponse { Outcome = "refused", Message = rejected.Message });
            // A conflict means the expected revision no longer matched, and nothing was restored.
            case MutationOutcome.Conflict:
                return JsonResult(new VersionRestoreMessageResponse
                {
                    Outcome = "conflict",
                    Message = "The item changed since you opened it, so nothing was restored. Reload it and restore the version again."
                });
            default:
                return JsonResult(new VersionRestoreMessageResponse
                {
                    Outcome = "uncertain",
                    Message = "The content source did not confirm the restore. Reload the item to see whether the version was restored."
                });
        }
    }

    /// <summary>
    /// Records a restore in Ixrovik's history, attributed to the person its
    /// session serves. Reports the note the editor shows the person when the
    /// record could not be written; that failure is logged.
    /// </summary>
    private string RecordVersionRestore(EditorController.VersionHistoryRequestTarget target,
        EditSession session, string versionId, VersionRestoreResult restored)
    {
        try
        {
            // The store's display name comes from the configured stores. If _contentStores is null
            // or no store matches the id, the raw StoreId is used instead.
            var storeName = _contentStores?.Stores
                .FirstOrDefault(store => store != null && store.Id == target.Item.StoreId)?.Name;
            // The operation is attributed to the session's user and session id, with a UTC
            // timestamp taken when it is recorded.
            var operation = VersionRestoreOperation.Of(target.Item, target.Coordinate, session.User,
                session.SessionId, versionId, restored, storeName ?? target.Item.StoreId, DateTime.UtcNow);
            _editService.RecordVersionRestore(operation, target.Item);

            // null signals success to RestoreVersion, which then reports HistoryRecorded as true.
            return null;
        }
        catch (Exception ex)
        {
            // Logging is wrapped separately so that a failing log cannot hide the restore result
            // from the caller.
            try { _traceLog.Error<EditorController>(
                $"[Ixrovik] The version restore of {target.Item?.Id} was not recorded in the history.", ex); }
            catch { /* logging is best-effort */ }

            // This text goes into the response's warnings, and HistoryRecorded becomes false.
            return "The version was restored, but Ixrovik's history could not record it.";
        }
    }

    /// <summary>
    /// Whether the current draft is marked as holding changes the content source
    /// keeps no version of. A refused or unknown answer counts as <em>no</em>:
    /// only a recorded unkept mark asks.
    /// </summary>
    private static async Task<bool> ReplacesUnkeptDraftAsync(EditorController.VersionHistoryRequestTarget target)
    {
        // Only the first entry (page 0, size 1) is examined. A current-draft entry beyond it is
        // not seen, and the answer is then no.
        var page = await target.History.ListAsync(target.Reference, target.Person, 0, 1);

        // A refusal counts as no. Comparing with false means only an explicit unkept mark asks for
        // confirmation.
        return page.Refusal == null
            && page.Entries.Any(entry => entry.IsCurrentDraft && entry.KeptWhenReplaced == false);
    }

    /// <summary>
    /// Whether a version history extension handles the store. A store without an
    /// id, or a lookup that fails, counts as none.
    /// </summary>
    private bool KeepsVersionHistory(string storeId)
    {
        // Without a store id or an extension registry there is no history. The lookup is not
        // tried.
        if (string.IsNullOrWhiteSpace(storeId) || _extensions == null)
            return false;

        // Any exception from the lookup is treated as "no history" rather than failing the
        // request.
        try { return _extensions.Of<IVersionHistoryExtension>(storeId) != null; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Resolves the item, target coordinate and the content source's contract
    /// reference a version-history request names, after the checks this host
    /// needs before it answers: whether the person may read the item, whether its
    /// store is one a version history extension handles, and — for a restore —
    /// whether the person may modify it.
    /// </summary>
    private EditorController.VersionHistoryRequestTarget VersionHistoryTarget(
        string store, Guid? itemId, string language, int? version, bool write)
    {
        // A null version passes the `version < 0` check, because a lifted comparison with null is
        // false. It later becomes 0 through GetValueOrDefault. A negative version is a 400.
        if (string.IsNullOrWhiteSpace(store) || store.Length > 450
            || itemId == null || itemId == Guid.Empty
            || string.IsNullOrWhiteSpace(language)
            || version < 0)
        {
            return new EditorController.VersionHistoryRequestTarget { Error = ErrorResult(HttpStatusCode.BadRequest, "store, itemId and language are required") };
        }

        // Without a signed-in person the request is refused with 403 before the item is read.
        var person = PersonReadRoute.ServingPerson();
        if (person == null)
            return new EditorController.VersionHistoryRequestTarget { Error = ErrorResult(HttpStatusCode.Forbidden, "A content source's versions are read for a signed-in person.") };

        // A missing item and one the store cannot read both give null, and both answer 404.
        var under = ReadStoreContent(new ItemDescriptor(itemId.Value, language, version.GetValueOrDefault()) { Database = store });
        if (under == null)
            return new EditorController.VersionHistoryRequestTarget { Error = ErrorResult(HttpStatusCode.NotFound, "Item not found") };

        // The coordinate uses the loaded item's store, id, language and version, not the raw
        // request values.
        var coordinate = new ContentEditCoordinate(new ContentItemAddress(under.StoreId, under.Id), under.LanguageName, under.Version);
        // A coordinate that maps to no contract reference also answers 404, with the same message
        // as a missing item.
        var reference = ContractCoordinates.ToReference(_contentStores, coordinate);
        if (reference == null)
            return new EditorController.VersionHistoryRequestTarget { Error = ErrorResult(HttpStatusCode.NotFound, "Item not found") };

        // Read needs both HasReadAccess and the Read right. A write also needs the Write right and
        // a locale the browse tree lets this reference write. These checks come before the history
        // check, so a person without access gets 403 even where no history is kept.
        if (!HasReadAccess(under) || !CanContent(under, ContentAccessRight.Read)
            || (write && (!CanContent(under, ContentAccessRight.Write)
                || !ContractBrowseTree.MayWriteLocale(reference))))
        {
            return new EditorController.VersionHistoryRequestTarget { Error = ErrorResult(HttpStatusCode.Forbidden, "Access denied") };
        }

        // No extension for the store is not an error. The body says Offered false.
        if (!KeepsVersionHistory(under.StoreId))
            return new EditorController.VersionHistoryRequestTarget { Answer = new VersionHistoryOfferResponse { Offered = false } };

        // The extension can still be absent for this person although the store has one. That case
        // becomes an "unauthorized" refusal with Offered true.
        var history = PersonReadRoute.ExtensionFor<IVersionHistoryExtension>(_extensions, under.StoreId);
        if (history == null)
        {
            // The store's own refusal text is preferred, with a generic message as the fallback.
            var refusal = PersonReadRoute.StoreRefusalFor(under.StoreId, person)
                ?? "This content source holds no view of its versions for you.";

            return new EditorController.VersionHistoryRequestTarget
            {
                Answer = new VersionHistoryOfferResponse
                {
                    Offered = true,
                    Refusal = new VersionHistoryRefusalResponse { Reason = "unauthorized", Message = refusal }
                }
            };
        }

        // Only this branch sets History, so callers that see a non-null History can rely on
        // Reference, Person, Item and Coordinate being set as well.
        return new EditorController.VersionHistoryRequestTarget
        {
            History = history, Reference = reference, Person = person, Item = under, Coordinate = coordinate
        };
    }

    /// <summary>The body answer for a version-history refusal, reason by name.</summary>
    internal static VersionHistoryRefusalResponse RefusalOf(VersionHistoryRefusal refusal) => new VersionHistoryRefusalResponse
    {
        Reason = refusal.Reason switch
        {
            VersionHistoryRefusalReason.NotFound => "notFound",
            VersionHistoryRefusalReason.Unauthorized => "unauthorized",
            VersionHistoryRefusalReason.Refused => "refused",
            _ => "unavailable"
        },
        Message = refusal.Message
    };

    /// <summary>
    /// Matching ignores case, so "IMAGE/PNG" is accepted. Both "image/jpeg" and "image/jpg" are
    /// listed.
    /// </summary>
    private static readonly HashSet<string> SupportedComponentThumbnailContentTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "image/png",
        "image/jpeg",
        "image/jpg",
        "image/webp"
    };
    /// <summary>
    /// Parameter names in this set are matched without regard to case.
    /// </summary>
    private static readonly HashSet<string> BlockedRenderingParameterNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "DynamicPlaceholderId",
        "RenderingIdentifier",
        "CacheClearingBehavior",
        "Reset Caching Options"
    };
    /// <summary>
    /// Field type names are compared without regard to case.
    /// </summary>
    private static readonly HashSet<string> SelectRenderingParameterFieldTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Droplink",
        "Droplist",
        "Grouped Droplink",
        "Grouped Droplist",
        "Droptree"
    };
    /// <summary>
    /// These multi-select type names, like the single-select set above, are matched without regard
    /// to case.
    /// </summary>
    private static readonly HashSet<string> MultiSelectRenderingParameterFieldTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Checklist",
        "Multilist",
        "Treelist",
        "TreelistEx"
    };
    /// <summary>
    /// These are static, so they are shared by every request and thread, which is why concurrent
    /// dictionaries are used. This one compares keys without regard to case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> UnmappedGeneratorFieldTypes = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unlike the set above, route keys are compared ordinally, so they are case-sensitive.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> ContractRoutesSeen = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);

    private static void CollectImageToolConfigs(AgentToolConfig tool, ref ImageToolConfigCollection collection)
    {
        // seen.Add returns false for an id already met, so each tool id is collected at most once.
        // A second tool with the same Id is ignored even if its template differs. A null tool is
        // skipped.
        if (tool == null || !collection.seen.Add(tool.Id))
            return;

        // A tool is kept only when its template id is one of the image tool template ids.
        if (collection.imageToolTemplateIds.Contains(tool.TemplateId))
            collection.toolConfigs.Add(tool);
    }

    /// <summary>
    /// A null folder never allows creation; otherwise the browse tree decides from the folder's
    /// reference.
    /// </summary>
    internal static bool MayCreateIn(ContentStub folder)
        => folder != null && ContractBrowseTree.MayCreate(folder.Reference);

    public class GetSharedComponentTargetResponse
    {
        public bool Supported { get; set; }
        public string RootFolderId { get; set; }
        public string RootFolderPath { get; set; }
        public bool AllowUserSelection { get; set; }
    }

    private class WorkboxRequest
    {
        /// <summary>
        /// Both lists start empty, so a body that omits them binds to empty lists rather than null.
        /// </summary>
        public List<ItemDescriptor> Items { get; set; } = new List<ItemDescriptor>();
        public List<ItemDescriptor> RenderedItems { get; set; } = new List<ItemDescriptor>();
    }

    private sealed class ComponentThumbnailTarget
    {
        public ContentStub Item { get; set; }
        public string DisplayName { get; set; }
        public ContentStub RenderingItem { get; set; }
        public string Label { get; set; }
    }

    private sealed class RealtimeSessionGate
    {
        public ActionResult Error;
        public EditSession Session;
        public bool Revoked;
    }

    public class CheckConnectionAvailabilityResponse
    {
        [JsonProperty("allowed")]
        public bool Allowed { get; set; }

        [JsonProperty("currentUsers")]
        public int CurrentUsers { get; set; }

        [JsonProperty("maxUsers")]
        public int? MaxUsers { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class DisconnectLicenseUserRequest
    {
        [JsonProperty("userName")]
        public string UserName { get; set; }
    }

    public class DisconnectLicenseUserResponse
    {
        [JsonProperty("disconnected")]
        public int Disconnected { get; set; }
    }

    public class FieldTypeSerializerResponse
    {
        public string Group { get; set; }
        public string Name { get; set; }
        public string ItemId { get; set; }
        public string Path { get; set; }
        public string SerializerType { get; set; }
        public string SerializerFullType { get; set; }
        public bool HasCustomSerializer { get; set; }
    }

    public class RealtimeStatusResponse
    {
        public bool Available { get; set; }
        public bool Revoked { get; set; }
        public bool TransportSupported { get; set; }
    }

    internal sealed class AuthorizedChildrenPage
    {
        /// <summary>
        /// A null rows argument becomes an empty list, so Rows is never null. Continuation and
        /// Total may be null.
        /// </summary>
        public AuthorizedChildrenPage(List<ContractRow> rows, string continuation, long? total, bool childrenAnsweredForReader = false)
        {
            Rows = rows ?? new List<ContractRow>();
            Continuation = continuation;
            Total = total;
            ChildrenAnsweredForReader = childrenAnsweredForReader;
        }

        public List<ContractRow> Rows { get; }
        public string Continuation { get; }
        public long? Total { get; }

        /// <summary>
        /// Whether the content source answered the children beneath the
        /// coordinate for this reader itself.
        /// </summary>
        public bool ChildrenAnsweredForReader { get; }
    }

    public class GetLanguagesAndVersionsRequest : ItemDescriptor
    {
        /// <summary>
        /// Both flags default to false, so restrictions and targets are left out unless asked for.
        /// </summary>
        public bool IncludePublishingRestrictions { get; set; }
        public bool IncludePublishingTargets { get; set; }
    }

    public partial class EditOperationModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            // Only handle EditOperation itself
            if (bindingContext.ModelType != typeof(EditOperation))
                return false;

            var bodyText = GetBody(controllerContext.HttpContext.Request);

            // An empty or blank body binds to no operation.
            if (string.IsNullOrWhiteSpace(bodyText)) return null;
            JObject json;
            // DateParseHandling.None keeps date-like strings as plain strings, so their text
            // reaches the operation unchanged.
            using (var textReader = new StringReader(bodyText))
            using (var jsonReader = new JsonTextReader(textReader) { DateParseHandling = DateParseHandling.None })
            {
                // JObject.Load throws if the body is not a JSON object, so malformed input fails
                // binding.
                json = JObject.Load(jsonReader);
            }

            // The client-supplied identity is removed after parsing, whichever path built the
            // operation.
            return EditOperationIdentity.StripClientIdentity(ParseOperation(json));
        }

        private static EditOperation ParseOperation(JObject jObject)
        {
            // The discriminator is matched exactly and case-sensitively. A missing "type" is
            // refused with ArgumentException.
            string type = jObject.Value<string>("type");
            // An empty "type" string is refused the same way as a missing one.
            if (string.IsNullOrEmpty(type))
            {
                throw new ArgumentException("Invalid operation type");
            }

            if (type == "delete-items")
            {
                // Need to bind case-insensitive for backwards compatibility
                var canUndo = jObject.Value<bool?>("canUndo") ?? jObject.Value<bool?>("CanUndo");
                // Properties are matched through camelCase names when the delete operation is
                // bound.
                var settings = new JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() };
                var deleteItemsOperation = jObject.ToObject<DeleteItemsOperation>(JsonSerializer.Create(settings));
                // An explicit false in either casing is kept, and only an absent value defaults
                // to true.
                deleteItemsOperation.CanUndo = canUndo ?? true;
                return deleteItemsOperation;
            }

            // Every other type binds as the operation store reads it back, which knows each
            // operation type and refuses an unknown one.
            return EditOperationSqlStore.DeserializeEditOperation(jObject.ToString(Formatting.None), type);
        }
    }

    private static string MediaPreviewAddressOf(Ixrovik.Content.Contracts.ContentMediaPreviewOptions options, ref MediaPreviewScope scope)
        => Ixrovik.Content.EditorMediaPreviewAddresses.PreviewAddressOf(scope.operation, scope.storeId, scope.itemId, scope.locale, scope.row.Version, options);

    private void WarnUnreadableYamlDocument(int docIndex, Exception ex)
        => _traceLog.Warn<EditorController>($"Failed to read YAML item from document {docIndex}: {ex.Message}");
}

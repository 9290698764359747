/*
 * Serves the editor's HTTP endpoints: it accepts realtime client messages posted over HTTP, lists
 * edit history by item, operation, agent, running state or single field, lists sites and store
 * languages, reports item visitors, and builds guest review tree rows. EditHistory, EditOperation
 * and AgentHistory share one pattern: load operations from _editOperationSqlStore, prefetch the
 * person records they name, drop those that CanReadHistoryOperation refuses (one
 * HistoryItemReadCache per request), then set CanUndo and CanRedo before returning JSON.
 * FieldHistory writes its JSON straight to the response and closes it with a baseline entry built
 * from the last row's old value. ReadVisitedCoordinate turns a requested store, item, language and
 * version into a stored coordinate, or null on any refusal.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.UserFavorites;
using Ixrovik.Users;
using Ixrovik.Reviews;
using Ixrovik.ComponentProviders;
using Ixrovik.Content.Editor;
using Ixrovik.Content.Security;
using Ixrovik.Globalization;
using Ixrovik.Sites;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web.Mvc;
using FromUriAttribute = System.Web.Http.FromUriAttribute;

namespace Ixrovik
{
    public partial class EditorController : BaseController
    {
        /// <summary>
        /// Accepts one JSON client message for an existing realtime session; the session is checked
        /// before the body is read, so a bad session id never costs a body read or parse.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RealtimeSend([FromUri] Guid sessionId)
        {
            // A non-null result from ValidateRealtimeSend is a refusal and is returned as is; only
            // when it is null is the out session used below.
            var sessionError = ValidateRealtimeSend(sessionId, out var session);
            if (sessionError != null)
            {
                return sessionError;
            }

            // Rewinding when the stream can seek lets the reader start at the first byte even if
            // something earlier advanced it; a non-seekable stream is read from wherever it
            // currently stands.
            var input = Request.InputStream;
            if (input.CanSeek)
            {
                input.Seek(0, SeekOrigin.Begin);
            }
            string body;
            // The final true is leaveOpen, so disposing the reader does not close
            // Request.InputStream; BOM detection is off and UTF-8 is assumed, with a 1024-byte
            // buffer.
            using (var reader = new StreamReader(input, Encoding.UTF8, false, 1024, true))
            {
                body = reader.ReadToEnd();
            }

            // A quick shape check before Json.NET runs: an empty or whitespace body, or one whose
            // first non-blank character is not '{', gets 400. For example "  [1]" is refused here,
            // while "  {...}" goes on to deserialization.
            if (string.IsNullOrWhiteSpace(body) || !body.TrimStart().StartsWith("{"))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid message body");
            }

            // Camel-case naming on the resolver, and Utc date handling below converts any parsed
            // DateTime values to UTC before the handler sees them.
            var contractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            };
            var message = JsonConvert.DeserializeObject<ClientMessage>(
                body,
                new JsonSerializerSettings
                {
                    ContractResolver = contractResolver,
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc
                });
            // An object without a type, such as {}, deserializes but has a null Type and is
            // refused here.
            if (message == null || string.IsNullOrEmpty(message.Type))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Message type is required");
            }

            // The session is touched before dispatch, so that call has already happened even if
            // message handling afterwards throws.
            _sessions.TouchConnectedSession(session);
            // The handler gets the session, the message, the shared _sessions registry and the
            // IsolateSessions setting.
            await Websockets.HandleInboundClientMessageAsync(
                session,
                message,
                _sessions,
                _ixrovikSettings.IsolateSessions());

            // Plain 200 with no body.
            return new HttpStatusCodeResult(200);
        }

        /// <summary>
        /// Prepares the response for a server-sent event stream. It must run before anything is
        /// written, because headers cannot change once output is flushed. Buffering is switched off
        /// at both Buffer and BufferOutput so events leave as they are written. X-Accel-Buffering:
        /// no asks a reverse proxy such as nginx not to hold the stream back, and
        /// TrySkipIisCustomErrors stops IIS from replacing an error response with its own page.
        /// </summary>
        private void ConfigureSseResponse()
        {
            Response.ContentType = "text/event-stream";
            Response.Headers["Cache-Control"] = "no-cache, no-store";
            Response.Headers["X-Accel-Buffering"] = "no";
            Response.Buffer = false;
            Response.BufferOutput = false;
            Response.TrySkipIisCustomErrors = true;
        }

        /// <summary>
        /// Lists edit operations filtered by any mix of item, language, version, session, free-text
        /// query and limit. A store is required whenever an item is named; with no item and no
        /// store the query is not narrowed to one store.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> EditHistory([FromUri] Guid? itemId, [FromUri] string language, [FromUri] int? version, [FromUri] Guid? sessionId, [FromUri] int? limit, [FromUri] string query, [FromUri] string store = null)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Three refusals, grouped by && binding tighter than ||: an itemId with a blank store;
            // a supplied store that is blank, over 450 characters, padded (" master" fails because
            // it differs from its trim) or holds a NUL; or a negative version. A null version
            // compares false with < 0 and passes.
            if (itemId != null && string.IsNullOrWhiteSpace(store)
                || store != null && (string.IsNullOrWhiteSpace(store) || store.Length > 450 || store != store.Trim() || store.IndexOf('\0') >= 0)
                || version < 0)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "An explicit store and nonnegative version are required for item history");
            }

            // Validate item exists if ItemId is provided
            if (itemId.HasValue)
            {
                if (string.IsNullOrEmpty(language))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "language is required when itemId is provided");
                }

                // If version is specified, validate it exists
                if (version.HasValue && version.Value > 0)
                {
                    if (ReadStoreContent(new ItemDescriptor(itemId.Value, language, version.Value) { Database = store }) == null)
                    {
                        return HttpNotFound();
                    }
                }
            }

            // Materialized once so both the prefetch and the loop walk the same list.
            var allOperations = _editOperationSqlStore.GetEditOperationsLightweight(store, itemId, language, version, sessionId, limit, query).ToList();
            // Warms the person records named by all operations in one batch before the loop's
            // access checks run.
            await PersonReadPrefetch.PrefetchStoredPresenceAsync(PersonReadPrefetch.NamesOfRecord(allOperations));

            // One cache instance serves every access check in the loop.
            var items = new HistoryItemReadCache(ReadStoreContent);
            var operations = new List<EditOperation>();
            foreach (var operation in allOperations)
            {
                // Operations the caller may not read are dropped silently, so the list can be
                // shorter than limit even when the store returned limit rows.
                if (CanReadHistoryOperation(operation, items))
                {
                    UndoSupportHelper.PopulateCurrentUndoSupport(operation);
                    bool isInProgress = operation.ExecutionStatus == "executing";
                    // Undo is offered only when the operation is not undone, supports undo and is
                    // not "executing"; for example an executing operation with UndoSupported true
                    // gets CanUndo false.
                    operation.CanUndo = !operation.Undone && operation.UndoSupported && !isInProgress;
                    operation.CanRedo = EditService.CanOfferRedo(operation);
                    operations.Add(operation);
                }
            }

            return JsonResult(operations);
        }

        /// <summary>
        /// Returns one operation by id; light is passed through to the store. A missing id gives
        /// 404 before the access check, and a readable-but-forbidden one gives 403.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> EditOperation([FromUri] string id, [FromUri] bool light = false)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Operation ID is required");
            }

            var operation = _editOperationSqlStore.GetEditOperation(id, light);
            if (operation == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Operation not found");
            }
            await PersonReadPrefetch.PrefetchStoredAsync(PersonReadPrefetch.NamesOfRecord(operation));
            if (!CanReadHistoryOperation(operation, new HistoryItemReadCache(ReadStoreContent)))
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Access denied");
            }

            // Runs only after the access check has passed.
            ContractHistory.ShowItemsMade(operation);

            UndoSupportHelper.PopulateUndoSupport(operation);
            bool eoIsInProgress = operation.ExecutionStatus == "executing";
            operation.CanUndo = !operation.Undone && operation.UndoSupported && !eoIsInProgress;
            operation.CanRedo = EditService.CanOfferRedo(operation);

            return JsonResult(operation);
        }

        /// <summary>
        /// Lists an agent's operations. agentId must parse as a Guid, but the original string, not
        /// the parsed value, is what the store receives; limit defaults to 1000 and is not bounded
        /// here.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> AgentHistory([FromUri] string agentId, [FromUri] int limit = 1000)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (string.IsNullOrEmpty(agentId))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Agent ID is required");
            }

            if (!Guid.TryParse(agentId, out _))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Agent ID is invalid");
            }

            var operations = _editOperationSqlStore.GetEditOperationsForAgent(agentId, limit).ToList();
            await PersonReadPrefetch.PrefetchStoredPresenceAsync(PersonReadPrefetch.NamesOfRecord(operations));
            var items = new HistoryItemReadCache(ReadStoreContent);
            var visibleOperations = new List<EditOperation>();
            foreach (var operation in operations)
            {
                if (CanReadHistoryOperation(operation, items))
                {
                    UndoSupportHelper.PopulateUndoSupport(operation);
                    bool isInProgress = operation.ExecutionStatus == "executing";
                    operation.CanUndo = !operation.Undone && operation.UndoSupported && !isInProgress;
                    operation.CanRedo = EditService.CanOfferRedo(operation);
                    visibleOperations.Add(operation);
                }
            }
            return JsonResult(visibleOperations);
        }

        /// <summary>
        /// Hands the decision to HistoryOperationReadPolicy with the caller's name, administrator
        /// flag and the cache's reader; an item counts as readable only if HasReadAccess and
        /// CanContent with Read both hold.
        /// </summary>
        private bool CanReadHistoryOperation(Ixrovik.Operations.EditOperation operation, Ixrovik.Operations.HistoryItemReadCache items) => Ixrovik.Operations.HistoryOperationReadPolicy.CanRead(operation, AmbientUser.UserName, IsAmbientAdministrator(), items.Read,
            item => HasReadAccess(item) && CanContent(item, Ixrovik.Content.Security.ContentAccessRight.Read));

        /// <summary>
        /// Returns the caller's own running operations; an empty user name is treated as
        /// unauthorized even after IsAuthorized passes.
        /// </summary>
        [HttpGet]
        public ActionResult RunningOperations()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            string userName = AmbientUser.UserName;
            if (string.IsNullOrEmpty(userName))
            {
                return new HttpUnauthorizedResult();
            }

            var operations = _editOperationSqlStore.GetRunningOperations(userName);

            // Running operations are never offered undo or redo, whatever the store returned.
            foreach (var operation in operations)
            {
                operation.CanUndo = false;
                operation.CanRedo = false;
            }

            return JsonResult(operations);
        }

        /// <summary>
        /// Returns the history of one field on one item version. Checks run in order:
        /// authorization, coordinate shape (400), store registration (404), review access (403),
        /// item read (404), item rights (403), then field access (403).
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> FieldHistory([FromUri] Guid itemId, [FromUri] string language, [FromUri] int version, [FromUri] Guid fieldId, [FromUri] string store = null)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Same store rules as EditHistory, plus a non-blank language, a non-negative version
            // and non-empty item and field ids; version 0 is accepted here.
            if (string.IsNullOrWhiteSpace(store) || store.Length > 450 || store != store.Trim() || store.IndexOf('\0') >= 0
                || string.IsNullOrWhiteSpace(language) || version < 0 || itemId == Guid.Empty || fieldId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "An explicit store and field coordinate are required");
            }

            var registration = _contentStores?.RegistrationOf(store);
            if (registration == null)
            {
                return HttpNotFound();
            }

            var descriptor = new ItemDescriptor(itemId, language, version) { Database = store };
            // Prove the full persisted coordinate before reading its version or field.
            var authorized = await _reviewAccessService.FilterAuthorizedItems(new[] { descriptor });
            // The filter must hand back a descriptor that SameItem matches against the request; a
            // null or empty answer counts as a refusal.
            if (authorized == null || !authorized.Any(candidate => FieldLockIdentity.SameItem(candidate, descriptor)))
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied");
            }

            // Uses the typed reader, unlike the other history endpoints, because the field
            // declaration and serializer below need the item.
            var itemCache = new HistoryItemReadCache(ReadStoreTypedContent);
            var item = itemCache.Read(descriptor);
            if (item == null)
            {
                return HttpNotFound();
            }

            if (!HasReadAccess(item) || !CanContent(item, Ixrovik.Content.Security.ContentAccessRight.Read))
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied");
            }

            // A field not declared on the item gives 403, not 404. For native field stores the
            // field must also pass CanReadNativeField on a coordinate rebuilt from the item's own
            // id, language and version.
            var field = DeclaredFieldOf(item, fieldId);
            if (field == null || (IsNativeFieldStore(registration.Store) && !CanReadNativeField(new ItemDescriptor(item.Id, item.LanguageName, item.Version) { Database = store }, fieldId)))
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Field access denied");
            }
            // The shared flag selects how GetFieldHistory looks up rows for this field.
            var isShared = field.IsShared;

            var editorFieldReference = new EditorFieldReference
            {
                Item = item.ToLoadedContentItemReference(),
                Id = fieldId
            };

            // Fetch field history raw (without full deserialization to EditOperation)
            var rawOperations = _editOperationSqlStore.GetFieldHistory(item, fieldId, isShared).ToList();
            // itemHistoryIndexes maps operation id to a position in its main item's history,
            // spread so items do not collide.
            var itemHistoryIndexes = new Dictionary<string, int>();
            var referencedItems = new List<(string Database, Guid ItemId, string Language)>();
            var itemOffsets = new Dictionary<(string Database, Guid ItemId, string Language), int>();
            foreach (var operation in rawOperations)
            {
                var main = operation.MainItem;
                // Rows whose main item lacks a database or a parseable id get no index, and their
                // entries omit itemHistoryIndex.
                if (main != null && !string.IsNullOrWhiteSpace(main.Database) && Guid.TryParse(main.Id, out var mainItemId))
                {
                    var key = (main.Database, mainItemId, main.Language);
                    if (!itemOffsets.ContainsKey(key))
                    {
                        // Each distinct (database, item, language) gets offset ordinal × 10000:
                        // the first item 0, the second 10000. While each index stays below 10000,
                        // ranges of different items cannot overlap.
                        itemOffsets[key] = referencedItems.Count * 10000;
                        referencedItems.Add((main.Database, mainItemId, main.Language));
                    }
                }
            }
            foreach (var (operationId, historyStore, historyItemId, historyLanguage, index) in _editOperationSqlStore.GetEditHistoryIndexes(referencedItems, 5000))
            {
                if (itemOffsets.TryGetValue((historyStore, historyItemId, historyLanguage), out var offset))
                {
                    // Example: index 7 on the second referenced item is written as 10007.
                    itemHistoryIndexes[operationId] = offset + index;
                }
            }

            // Content type is set before the first byte, since the array is streamed straight into
            // Response.OutputStream; disposing the writer at method end flushes it.
            Response.ContentType = "application/json";
            using var writer = new Utf8JsonWriter(Response.OutputStream);
            writer.WriteStartArray();

            // One serialization context is shared by every entry, the baseline included.
            var serializationContext = new ItemSerializationContext();
            // The baseline is taken from the last row in the order the store returned them.
            var logicalLatest = rawOperations.LastOrDefault();
            foreach (var operation in rawOperations)
            {
                writer.WriteStartObject();

                // The stored date is stamped as UTC so the round-trip "O" format ends in Z.
                writer.WriteString("date", DateTime.SpecifyKind(operation.Date, DateTimeKind.Utc).ToString("O"));
                writer.WriteString("user", operation.User.Name);
                writer.WriteBoolean("ai", operation.User.Ai);
                writer.WriteNumber("version", HistoryTargetCoordinates.ForPersistence(operation).Version);
                writer.WriteBoolean("undone", operation.Undone);
                if (itemHistoryIndexes.TryGetValue(operation.Id, out var index))
                {
                    writer.WriteNumber("itemHistoryIndex", index);
                }

                // Add field value (deserialized and serialized appropriately)
                var normalized = FieldHistoryValue.Normalize(operation.Value);
                writer.WritePropertyName("value");
                _fieldSerializer.WriteFieldValue(editorFieldReference, item, writer, serializationContext, normalized);
                writer.WriteString("rawValue", normalized); // Keep raw value too for compatibility

                writer.WriteEndObject();
            }

            if (logicalLatest != null)
            {
                // The baseline is dated one tick before that row so it sorts just ahead of it;
                // DateTime.MinValue is kept as is because AddTicks(-1) on it would throw
                // ArgumentOutOfRangeException.
                var at = logicalLatest.Date > DateTime.MinValue ? logicalLatest.Date.AddTicks(-1) : logicalLatest.Date;
                writer.WriteStartObject();
                writer.WriteString("date", DateTime.SpecifyKind(at, DateTimeKind.Utc).ToString("O"));
                // The baseline has a fixed user label, ai and undone false and isBaseline true,
                // and its value is the last row's OldValue.
                writer.WriteString("user", "Previous value");
                writer.WriteBoolean("ai", false);
                writer.WriteNumber("version", HistoryTargetCoordinates.ForPersistence(logicalLatest).Version);
                writer.WriteBoolean("undone", false);
                writer.WriteBoolean("isBaseline", true);
                var baseline = FieldHistoryValue.Normalize(logicalLatest.OldValue);
                writer.WritePropertyName("value");
                _fieldSerializer.WriteFieldValue(editorFieldReference, item, writer, serializationContext, baseline);
                writer.WriteString("rawValue", baseline);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            // The body is already written; this result only sets the status.
            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        [HttpGet]
        public ActionResult Sites()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Site names come from ListableSites over all ambient sites, each wrapped in a
            // SiteDto.
            var sites = ListableSites.Names(AmbientSites.All).Select(name => new SiteDto { Name = name });
            return JsonResult(sites);
        }

        [HttpGet]
        public ActionResult Languages(string store)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            if (string.IsNullOrWhiteSpace(store))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "store is required: the content store whose languages are listed");
            }

            // A null locale list gives an empty array; the capacity below uses the count only as a
            // sizing hint.
            var contractLanguages = Ixrovik.Operations.ContractItemReads.StoreLocalesOf(store);
            var languages = new List<LanguageDto>(contractLanguages?.Count ?? 0);

            foreach (var localeRecord in contractLanguages ?? Array.Empty<ContentStoreLocale>())
            {
                // Null records and records with a blank code are skipped.
                if (localeRecord is not null && !string.IsNullOrWhiteSpace(localeRecord.Code))
                {
                    // CountryCode falls back to the language code and is lowercased, Name falls
                    // back to the code, Icon to an empty string, and CanWrite is true only when
                    // MayWriteLocale returns exactly true, so a null answer counts as false.
                    languages.Add(new LanguageDto
                    {
                        LanguageCode = localeRecord.Code,
                        CountryCode = (LanguageNames.GetCountryCode(localeRecord.Code) ?? LanguageNames.GetLanguageCode(localeRecord.Code)).ToLowerInvariant(),
                        Name = string.IsNullOrWhiteSpace(localeRecord.DisplayName) ? localeRecord.Code : localeRecord.DisplayName,
                        Icon = localeRecord.Icon ?? string.Empty,
                        CanWrite = Ixrovik.Operations.ContractItemReads.MayWriteLocale(store, localeRecord.Code) == true
                    });
                }
            }

            return JsonResult(languages);
        }

        [HttpGet]
        public async Task<ActionResult> ItemVisitors([FromUri] Guid itemId, [FromUri] string language, [FromUri] int version, [FromUri] string store)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // A logged-in preview user always gets an empty list, before any content is opened.
            if (PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return JsonResult(Array.Empty<ItemVisitor>());
            }
            // The viewer name may be null when no ambient account is described; it goes to the
            // visibility policy as is.
            string viewerUserName = Ixrovik.Users.AmbientAccounts.DescribeAmbient()?.Name;

            // The read operation is disposed in finally, including on the not-found return.
            var operation = await OpenContentReadOperationAsync();
            try
            {
                var itemDescriptor = ReadVisitedCoordinate(operation, store, itemId, language, version);
                if (itemDescriptor == null)
                {
                    _traceLog.Warn<EditorController>("[ItemVisitors] Returning not found: item unavailable to viewer");
                    return new HttpNotFoundResult();
                }

                // Visitors are capped by MaxReferrerCounts, then null entries and users the viewer
                // may not see are removed.
                var visitors = _userBrowseHistoryStore
                    .GetItemVisitors(itemDescriptor, MaxReferrerCounts)
                    .Where(visitor => visitor is not null && _userVisibilityPolicy.CanViewUser(viewerUserName, visitor.UserName))
                    .ToList();

                foreach (var visitor in visitors)
                {
                    // Without an avatar service each AvatarUrl is set to null.
                    visitor.AvatarUrl = _avatarService?.Resolve(visitor.UserName);
                }

                return JsonResult(visitors);
            }
            finally
            {
                if (operation != null)
                {
                    await operation.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Normalizes the complete coordinate that a visitor cites. A positive version must
        /// match the stored row exactly; otherwise the row's current version is used.
        /// </summary>
        internal static ItemDescriptor ReadVisitedCoordinate(EditorContentReadOperation operation, string store, Guid id, string language, int version)
        {
            // Applies ContractCoordinateGuard.Default.
            return ReadVisitedCoordinate(
                operation,
                store,
                id,
                language,
                version,
                ContractCoordinateGuard.Default);
        }

        /// <summary>
        /// Every refusal becomes null rather than an exception; only a null operation throws. The
        /// guard is passed to Validate only for a positive version, but it is applied to the
        /// resolved row version further down whatever was requested.
        /// </summary>
        internal static ItemDescriptor ReadVisitedCoordinate(EditorContentReadOperation operation, string store, Guid id, string language, int version, ContractCoordinateGuard guard)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            try
            {
                PersonalContentCoordinates.Validate(store, id, language, version, version > 0 ? guard : null);
            }
            catch (ArgumentException)
            {
                return null;
            }
            if (operation.FindRegistration(store) == null)
            {
                return null;
            }
            // A positive version asks for that exact row; 0 or less asks for the current one via
            // null.
            var row = ContractRowReads.Describe(store, id, language, version > 0 ? version : (int?)null);
            // The row must exist, have a non-negative version and match store, item and language
            // exactly by ordinal comparison; a positive requested version must also equal the
            // row's.
            if (row == null || row.Version < 0
                || !string.Equals(row.StoreId, store, StringComparison.Ordinal)
                || row.ItemId != id
                || !string.Equals(row.Locale, language, StringComparison.Ordinal)
                || version > 0 && row.Version != version)
            {
                return null;
            }
            // A refusal from the guard means the resolved version is not acceptable for a
            // personal coordinate.
            try
            {
                guard?.RequireExactVersion(store, row.Version, "personal content coordinate", "version");
            }
            catch (ArgumentException)
            {
                return null;
            }
            // Only an explicit true grants read; false or null is a refusal.
            if (Ixrovik.Operations.ContractAccess.MayReadPair(store, id, language, null) != true)
            {
                return null;
            }
            // The descriptor carries the row's version, so a request with version 0 comes back
            // with the stored current version, for example 3.
            return new ItemDescriptor(id, language, row.Version)
            {
                Database = store
            };
        }

        /// <summary>
        /// A refused answer gets the refusal header and a 403 with its error code; otherwise the
        /// guest's pages become tree rows through the same authorized builder as other tree reads.
        /// </summary>
        private async Task<ActionResult> GuestTreeResultAsync(EditorContentReadOperation operation, ReviewAccessService.GuestTreeAnswer answer, string store, string language, ContentItemDescriptor parent, string include, IReadOnlyList<ContentWellKnownType> roles)
        {
            if (answer.Kind == ReviewAccessService.GuestTreeKind.Refused)
            {
                Response.Headers["Ixrovik-Read-Refusal"] = ReviewGuestRefusal.HeaderValue;
                return ErrorResult(HttpStatusCode.Forbidden, "Only the pages of your review are available to you.", "preview-review-guest-not-served");
            }
            var rows = await GuestTreeRowsAsync(answer, store, language, roles);
            // include is a comma list; idPath of the parent is computed only when "idPath" is
            // listed and a parent was given.
            var includes = include?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
            var requestedParentIdPath = includes.Contains("idPath") && parent != null ? IdPathOf(parent) : null;
            var result = await BuildAuthorizedTreeRowsAsync(operation, rows, false, false, includes, requestedParentIdPath, roles);
            // HasChildren is overwritten to be true only for pages whose answer sets
            // IncludeSubitems, whatever the builder computed.
            var withChildren = new HashSet<Guid>(answer.Pages.Where(page => page.IncludeSubitems).Select(page => page.ItemId));
            foreach (var child in result)
            {
                child.HasChildren = withChildren.Contains(child.Id);
            }
            return JsonResult(result);
        }

        /// <summary>
        /// A null answer or one with no pages gives an empty list; otherwise the pages' content is
        /// prefetched in one batch before each page is described.
        /// </summary>
        internal static async Task<List<Ixrovik.Operations.ContractRow>> GuestTreeRowsAsync(ReviewAccessService.GuestTreeAnswer answer, string store, string language, IReadOnlyList<ContentWellKnownType> roles)
        {
            var rows = new List<Ixrovik.Operations.ContractRow>();
            if (answer == null || answer.Pages.Count == 0)
            {
                return rows;
            }
            await PersonReadPrefetch.PrefetchAsync(
                answer.Pages.Select(page => new ContentPrefetchName(page.ItemId, store, null, language)),
                Ixrovik.Operations.ContractBrowseTree.Stores).ConfigureAwait(false);
            foreach (var page in answer.Pages)
            {
                var stub = Ixrovik.Operations.ContractBrowseTree.Describe(store, page.ItemId, language);
                // A page is skipped when it has no reference, when the reference differs from the
                // requested item, store or locale, or, with roles given, when its type is empty or
                // matches none of the roles.
                if (stub?.Reference == null || stub.Reference.ItemId != page.ItemId
                    || !string.Equals(stub.Reference.StoreId, store, StringComparison.Ordinal)
                    || !string.Equals(stub.Reference.Locale, language, StringComparison.Ordinal)
                    || roles is { Count: > 0 } && string.IsNullOrEmpty(stub.Type) || roles is { Count: > 0 } && roles.Any(role => Ixrovik.Operations.ContractTypes.IsWellKnown(store, stub.Type, role)) == false)
                {
                    continue;
                }
                // Rows keep the order of answer.Pages; a missing version number becomes 0.
                rows.Add(new Ixrovik.Operations.ContractRow(stub, Ixrovik.Operations.ContractBrowseRows.VersionNumberOf(stub.Reference) ?? 0));
            }
            return rows;
        }
    }
}

/*
 * Serves the editor's HTTP endpoints: it creates and deletes item versions, enforces the licensed
 * concurrent-user limit, lets administrators disconnect users, and upgrades requests to the editor
 * WebSocket. It also lists edit, agent, running and per-field history, and lists sites, languages
 * and item visitors. Most actions call IsAuthorized first. Session-bound edits resolve an
 * EditSession with GetOrAddSession, check it with IsValidSession, and run the EditService call
 * inside an EditSessionContextSwitcher; requests without a session id use the synchronous
 * EditService methods. The private helpers build a field map for an item and tag picture field
 * values with the "Asset Identifier" of each referenced media item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Dynamic;
using System.Text.Json;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Net;
using System.Web.WebSockets;
using System.Text.Json.Nodes;

using Sitecore;
using Sitecore.Collections;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.IO;
using Sitecore.Globalization;
using Sitecore.Resources;
using Sitecore.Rules.Conditions;
using Sitecore.Rules.Workflows;
using Sitecore.Security.Accounts;
using Sitecore.Sites;
using Sitecore.Resources.Media;
using Sitecore.StringExtensions;
using Sitecore.Tasks;
using Sitecore.Rules.Items;
using Sitecore.Rules;
using Sitecore.Publishing;
using Sitecore.Publishing.Pipelines.GetPublishingTargets;

using Ixrovik.Operations;
using Ixrovik.Models;
using Ixrovik.Utils;
using Ixrovik.Reviews;
using Ixrovik.Licensing;

using HttpGetAttribute = System.Web.Http.HttpGetAttribute;
using HttpPostAttribute = System.Web.Http.HttpPostAttribute;


namespace Ixrovik
{
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class EditorController : BaseController
    {
        /// <summary>
        /// Shared collaborators for every action. _sessions tracks edit sessions, browser ownership
        /// and licensed connections, and _editOperationSqlStore is the source for all the history
        /// endpoints.
        /// </summary>
        private readonly EditService _editService;
        private readonly EditSessions _sessions;
        private readonly EditOperationSqlStore _editOperationSqlStore;
        private readonly UserBrowseHistoryStore _userBrowseHistoryStore;
        private readonly FieldSerializer _fieldSerializer;
        private readonly ITraceLog _traceLog;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly ReviewAccessService _reviewAccessService;
        private readonly LicenseService _licenseService;

        /// <summary>
        /// Creates multiple item versions in a single operation.
        /// </summary>
        /// <param name="request">The batch creation request containing the list of items.</param>
        /// <returns>An ActionResult containing the batch creation results.</returns>
        [HttpPost]
        public async Task<ActionResult> CreateVersionsBatch([FromBody] BatchCreateVersionRequest request, Guid? sessionId = null)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // A null request, a null Items list and an empty list all get 400 before anything is
            // logged or any session is touched.
            if (request == null || request.Items == null || request.Items.Count == 0)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Items array is required and cannot be empty.");
            }

            _traceLog.Info<EditorController>($"[CreateVersionsBatch] requested by user={Context.User?.Name ?? "unknown"} sessionId={sessionId?.ToString() ?? "none"} items={request.Items.Count}");

            var response = new BatchCreateVersionResponse
            {
                Created = new List<BatchVersionResult>(),
                Skipped = new List<BatchVersionError>()
            };

            // Stays null when no sessionId is given, which routes every item to the synchronous
            // CreateVersion call. If the resolved session is revoked, the whole batch is refused
            // before any item is processed.
            EditSession session = null;
            if (sessionId.HasValue)
            {
                session = _sessions.GetOrAddSession(sessionId.Value);
                if (!IsValidSession(session)) return SessionRevokedResult();
            }

            // Items are handled one after another, with each async call awaited before the next
            // item starts. A failure on one item is recorded in Skipped and the loop moves on, so
            // the response can mix both lists and still returns as a normal JSON result. For
            // example, three items where the second lacks a language give two Created entries and
            // one Skipped entry.
            foreach (var itemDescriptor in request.Items)
            {
                try
                {
                    // Missing identifiers are reported as skipped rather than thrown. "unknown"
                    // fills in whichever value is null so the error entry is still readable.
                    if (string.IsNullOrEmpty(itemDescriptor.Id) || string.IsNullOrEmpty(itemDescriptor.Language))
                    {
                        response.Skipped.Add(new BatchVersionError
                        {
                            ItemId = itemDescriptor.Id ?? "unknown",
                            Language = itemDescriptor.Language ?? "unknown",
                            Error = "Item ID and language are required."
                        });
                        continue;
                    }

                    Item newVersion;
                    if (session != null)
                    {
                        // The switcher's scope covers the awaited call only and is disposed once
                        // the version has been created.
                        using (new EditSessionContextSwitcher(session))
                        {
                            // Passes the same descriptor in two argument positions and null for
                            // the other three, the same shape DeleteVersion uses for
                            // RemoveVersionAsync.
                            newVersion = await _editService.CreateVersionAsync(
                                itemDescriptor,
                                session,
                                null,
                                itemDescriptor,
                                null,
                                null
                            );
                        }
                    }
                    else
                    {
                        newVersion = _editService.CreateVersion(itemDescriptor);
                    }

                    // Reading newVersion.Version.Number lies inside the try. If the service
                    // returns null, the resulting exception is caught below and the item lands in
                    // Skipped.
                    response.Created.Add(new BatchVersionResult
                    {
                        ItemId = itemDescriptor.Id,
                        Language = itemDescriptor.Language,
                        Version = newVersion.Version.Number
                    });
                    _traceLog.Info<EditorController>($"[CreateVersionsBatch] created version={newVersion.Version.Number} itemId={itemDescriptor.Id} lang={itemDescriptor.Language} sessionId={sessionId?.ToString() ?? "none"}");
                }
                catch (Exception ex)
                {
                    // The exception message goes back to the caller verbatim, paired with the item
                    // and language that failed.
                    response.Skipped.Add(new BatchVersionError
                    {
                        ItemId = itemDescriptor.Id ?? "unknown",
                        Language = itemDescriptor.Language ?? "unknown",
                        Error = ex.Message
                    });
                    _traceLog.Info<EditorController>($"[CreateVersionsBatch] skipped itemId={itemDescriptor.Id ?? "unknown"} lang={itemDescriptor.Language ?? "unknown"} sessionId={sessionId?.ToString() ?? "none"} error={ex.Message}");
                }
            }

            return JsonResult(response);
        }

        [HttpPost]
        public async Task<ActionResult> DeleteVersion([FromBody] DeleteVersionRequest createVersionRequest, Guid? sessionId = null)
        {
            // Authorization is checked first. A license failure, signalled by EnsureValidLicense
            // throwing UnauthorizedAccessException, is turned into 403 with only a generic message
            // sent to the client.
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<EditorController>("License validation failed: " + ex.Message);
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            // A null request body and a request without Item both give 400.
            if(createVersionRequest?.Item == null) return ErrorResult(HttpStatusCode.BadRequest, "Item is required.");

            // Mirrors the session routing in CreateVersionsBatch. A revoked session is refused, a
            // valid one removes the version inside its context, and without a session id the
            // synchronous DeleteVersion is used.
            if (sessionId.HasValue)
            {
                var session = _sessions.GetOrAddSession(sessionId.Value);
                if (!IsValidSession(session)) return SessionRevokedResult();

                using (new EditSessionContextSwitcher(session))
                {
                    await _editService.RemoveVersionAsync(
                        createVersionRequest.Item,
                        session,
                        null,
                        createVersionRequest.Item,
                        null,
                        null
                    );
                }
            }
            else
            {
                _editService.DeleteVersion(createVersionRequest.Item);
            }
            
            // Returns true once the delete call completes. Exceptions from the service are not
            // caught here.
            return JsonResult(true);
        }

        /// <summary>
        /// Get body from request.
        /// </summary>
        private static string GetBody(HttpRequestBase request)
        {
            // Rewinds the input stream to its start so the body can be read in full even if model
            // binding has already consumed it. This needs a seekable stream.
            Stream requestStream = request.InputStream;
            requestStream.Position = 0;

            // Disposing the StreamReader also closes the underlying request stream, so the body
            // can be read only once after this call.
            using (StreamReader streamReader = new StreamReader(requestStream))
            {
                var body = streamReader.ReadToEnd();
                return body;
            }
        }

        [HttpGet]
        public ActionResult CheckConnectionAvailability([FromUri] Guid sessionId)
        {
            // Only the current user and the live session counts decide the answer.
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            LicenseData license = _licenseService.GetLicense();
            var currentUsers = _sessions.GetActiveLicenseUserCount();

            // The limit applies only when a license exists and MaxConcurrentUsers has a value.
            // Otherwise the pattern match fails, the response is Allowed with MaxUsers null, and
            // no limit is enforced.
            if (license?.MaxConcurrentUsers is int maxUsers)
            {
                var currentUser = _sessions.GetUser();
                // A user who already holds an active connection is always allowed, so opening
                // another tab does not count against the limit twice. For example, with max 5 and
                // 5 active users, a new user gets Allowed=false with "5/5" while an
                // already-connected user gets Allowed=true.
                var currentUserHasConnection = currentUser != null && _sessions.UserHasActiveConnection(currentUser.Name);

                if (!currentUserHasConnection && currentUsers >= maxUsers)
                {
                    return JsonResult(new CheckConnectionAvailabilityResponse
                    {
                        Allowed = false,
                        CurrentUsers = currentUsers,
                        MaxUsers = maxUsers,
                        Message = $"Maximum concurrent users exceeded ({currentUsers}/{maxUsers}). Please wait for another user to disconnect or upgrade your license."
                    });
                }
            }

            return JsonResult(new CheckConnectionAvailabilityResponse
            {
                Allowed = true,
                CurrentUsers = currentUsers,
                MaxUsers = license?.MaxConcurrentUsers
            });
        }

        [HttpGet]
        public ActionResult ActiveLicenseUsers()
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // Requires an administrator on top of normal authorization, and answers 403 when
            // EnsureAdministrator returns false.
            if (!EnsureAdministrator()) return new HttpStatusCodeResult(403);

            var requestingUserName = Context.User?.Name;
            // The requesting user's name is passed to the summary query along with the request.
            var rows = _sessions.GetActiveLicenseUserSummaries(requestingUserName);
            return JsonResult(rows);
        }

        [HttpPost]
        public async Task<ActionResult> DisconnectLicenseUser([FromBody] DisconnectLicenseUserRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            if (!EnsureAdministrator()) return new HttpStatusCodeResult(403);

            // The name is trimmed, so a whitespace-only value becomes empty and is rejected with
            // 400.
            var target = request?.UserName?.Trim();
            if (String.IsNullOrEmpty(target)) return ErrorResult(HttpStatusCode.BadRequest, "userName is required.");

            var currentUserName = Context.User?.Name;
            // Case-insensitive comparison, so "Admin" and "admin" both count as the caller and
            // cannot be disconnected this way.
            if (!String.IsNullOrEmpty(currentUserName) && String.Equals(target, currentUserName, StringComparison.OrdinalIgnoreCase))
                return ErrorResult(HttpStatusCode.BadRequest, "Cannot disconnect your own user; close the editor or use another session.");

            var sessions = _sessions.GetConnectedLicenseSessionsForUser(target);
            // With no connected sessions for the target, the response reports zero and nothing is
            // logged or notified.
            if (sessions.Count == 0) return JsonResult(new DisconnectLicenseUserResponse { Disconnected = 0 });

            var adminName = Context.User?.Name ?? "(unknown)";
            _traceLog.Info<EditorController>($"[DisconnectLicenseUser] admin={adminName}, target={target}, sessionCount={sessions.Count}");
            // Each session is notified with the reason text and then disconnected. The isolation
            // setting is passed through to the notify call.
            await _sessions.NotifyAndDisconnectSessionsAsync(sessions, "Disconnected by administrator", _ixrovikSettings.IsolateSessions());

            // The reported count is the number of sessions found and handed to the notify call.
            return JsonResult(new DisconnectLicenseUserResponse { Disconnected = sessions.Count });
        }

        public async Task<ActionResult> Socket([FromUri] Guid sessionId)
        {
            // Only WebSocket upgrade requests are handled, and any other request gets 400.
            // Authorization is checked inside this branch.
            if (HttpContext.IsWebSocketRequest)
            {
                if (!IsAuthorized()) return new HttpUnauthorizedResult();

                var license = _licenseService.GetLicense();
                // The same concurrent-user rule as CheckConnectionAvailability, but a refusal here
                // is HTTP 429. The active user count is only queried when the current user has no
                // connection yet.
                if (license?.MaxConcurrentUsers is int maxUsers)
                {
                    var currentUser = _sessions.GetUser();
                    var currentUserHasConnection = currentUser != null && _sessions.UserHasActiveConnection(currentUser.Name);

                    if (!currentUserHasConnection)
                    {
                        int currentUsers = _sessions.GetActiveLicenseUserCount();

                        if (currentUsers >= maxUsers)
                        {
                            _traceLog.Warn<EditorController>($"Concurrent user limit exceeded: {currentUsers}/{maxUsers}");
                            return new HttpStatusCodeResult(429,
                                $"Maximum concurrent users exceeded ({currentUsers}/{maxUsers}). Please wait for another user to disconnect or upgrade your license.");
                        }
                    }
                }

                bool isolateSessions = _ixrovikSettings.IsolateSessions();

                // A revoked session can come back only if TryClearRevokedSessionForReactivation
                // accepts it under the current user limit. A null limit is passed when there is no
                // license.
                var session = _sessions.GetOrAddSession(sessionId);
                if (session.IsRevoked)
                {
                    if (!_sessions.TryClearRevokedSessionForReactivation(session, license?.MaxConcurrentUsers))
                        return SessionRevokedResult();
                }
                // Claims the session for this browser. When the call returns true, the other
                // sessions it lists are told they were logged in from another browser and are
                // disconnected. The current session is filtered out by id so it never revokes
                // itself.
                var browserId = GetRequestBrowserId();
                if (_sessions.RegisterBrowserOwnership(session, browserId, out var sessionsToRevoke))
                {
                    await _sessions.NotifyAndDisconnectSessionsAsync(
                        sessionsToRevoke.Where(x => x.SessionId != session.SessionId),
                        "Logged in from another browser",
                        isolateSessions);
                }

                // Validity is checked after ownership is registered, and this time the browser id
                // is included.
                if (!IsValidSession(session, browserId)) return SessionRevokedResult();

                // The lambda captures the session, the session store and the isolation flag. The
                // socket lifetime is handled by Websockets.HandleWebSocket after the 101 response.
                HttpContext.AcceptWebSocketRequest(socket => Websockets.HandleWebSocket(socket, session, _sessions, isolateSessions));
                return new HttpStatusCodeResult(HttpStatusCode.SwitchingProtocols);
            }

            return new HttpStatusCodeResult(400);
        }

        [HttpGet]
        public ActionResult EditHistory([FromUri] Guid? itemId, [FromUri] string language, [FromUri] int? version, [FromUri] Guid? sessionId, [FromUri] int? limit, [FromUri] string query)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            if (itemId.HasValue)
            {
                // Filtering by item needs a language. A positive version is also checked for
                // existence and gives 404 if missing, while a null or zero version skips that
                // check.
                if (string.IsNullOrEmpty(language))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "language is required when itemId is provided");
                }

                if (version.HasValue && version.Value > 0)
                {
                    var item = Helper.GetItem(new ItemDescriptor(itemId.Value, language, version.Value));
                    if (item == null) return HttpNotFound();
                }
            }

            // Get lightweight version for listing
            var lightweightOperations = _editOperationSqlStore
                .GetEditOperationsLightweight(itemId, language, version, sessionId, limit, query)
                .ToList();

            // Cache items to avoid repeated lookups for same item
            var itemCache = new Dictionary<string, Item>();

            var out_ = new List<EditOperation>();
            foreach (var editOp in lightweightOperations)
            {
                // Operations that touch the same item share one lookup through itemCache.
                var mainItem = GetCachedEditOperationItem(editOp.MainItem, itemCache);

                // An operation whose main item cannot be resolved is kept. A resolved item must be
                // readable both as an item and in its language.
                if (mainItem == null || (HasReadAccess(mainItem) && mainItem.Access.CanReadLanguage()))
                {
                    // An operation whose status is "executing" allows neither undo nor redo.
                    // Otherwise undo needs a not-yet-undone, undo-capable operation and redo needs
                    // an undone one. For example, Undone=false with UndoSupported=true and any
                    // other status gives CanUndo=true and CanRedo=false.
                    var isExecuting = editOp.ExecutionStatus == "executing";
                    editOp.CanUndo = !editOp.Undone && editOp.UndoSupported && !isExecuting;
                    editOp.CanRedo = editOp.Undone && !isExecuting;
                    out_.Add(editOp);
                }
            }
            return JsonResult(out_);
        }

        /// <summary>
        /// Retrieves all edit operations performed by a specific agent, ordered by execution time.
        /// </summary>
        /// <param name="agentId">The unique identifier of the agent.</param>
        /// <param name="limit">Maximum number of operations to return (default 1000).</param>
        /// <returns>JSON array of edit operations.</returns>
        [HttpGet]
        public ActionResult AgentHistory([FromUri] string agentId, [FromUri] int limit = 1000)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            if (string.IsNullOrEmpty(agentId))
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Agent ID is required");

            // The limit is passed to the store as given, with 1000 used when the query omits it.
            var operations = _editOperationSqlStore.GetEditOperationsForAgent(agentId, limit).ToList();

            // Cache items to avoid repeated lookups for same item
            var itemCache = new Dictionary<string, Item>();

            var readableOperations = new List<EditOperation>();
            foreach (var operation in operations)
            {
                var mainItem = GetCachedEditOperationItem(operation.MainItem, itemCache);
                // The same read filter as EditHistory, written as a skip: unresolved items pass,
                // while resolved items need item and language read access.
                if (mainItem != null && (!HasReadAccess(mainItem) || !mainItem.Access.CanReadLanguage()))
                    continue;

                // Undo support is filled in before the flags are set, but CanUndo is then forced
                // false and CanRedo mirrors Undone.
                UndoSupportHelper.PopulateUndoSupport(operation);
                operation.CanUndo = false; // Agent history is read-only, don't allow undo
                operation.CanRedo = operation.Undone;
                readableOperations.Add(operation);
            }
            return JsonResult(readableOperations);
        }

        [HttpGet]
        public ActionResult RunningOperations()
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // An authorized request whose context user has no name still gets 401, because running
            // operations are looked up per user name.
            var userName = Context.User?.Name;
            if (string.IsNullOrEmpty(userName))
            {
                return new HttpUnauthorizedResult();
            }

            var runningOps = _editOperationSqlStore.GetRunningOperations(userName);
            foreach (var op in runningOps)
            {
                op.CanUndo = false; // Running operations are still in progress
                op.CanRedo = false;
            }
            return JsonResult(runningOps);
        }

        [HttpGet]
        public async Task<ActionResult> FieldHistory([FromUri] Guid itemId, [FromUri] string language, [FromUri] int version, [FromUri] Guid fieldId)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            var descriptor = new ItemDescriptor(itemId, language, version);
            // Access is decided by the review access service for this single descriptor with no
            // session. An empty result means 403.
            var authorized = await _reviewAccessService.FilterAuthorizedItems(new[] { descriptor }, sessionId: null);
            if (authorized.Count == 0)
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied");

            var item = Helper.GetItem(descriptor);
            if (item == null) return HttpNotFound();

            // The field is built from the requested id on the resolved item. Its Shared flag is
            // passed to GetFieldHistory along with the field id.
            var field = new Field(ID.Parse(fieldId), item);

            // Capped at 5000 ops to prevent unbounded memory/serialization cost on items with bulk edit history.
            const int itemHistoryScanLimit = 5000;
            var operations = _editOperationSqlStore.GetFieldHistory(item, fieldId, field.Shared).ToList();
            // Maps each operation id to its position in the item's history, counting from zero, so
            // the client can link a field entry to the item history list. Only the first position
            // is kept for a repeated id. Operations beyond the 5000-entry scan get no
            // itemHistoryIndex, and if an operation is third in the item history its index is 2.
            var itemHistoryIndexes = _editOperationSqlStore
                .GetEditHistory(item.ID.Guid, item.Language.Name, version: null, limit: itemHistoryScanLimit)
                .Select((op, index) => new { op.Id, Index = index })
                .GroupBy(x => x.Id)
                .ToDictionary(x => x.Key, x => x.First().Index);

            // The JSON is streamed straight to the response body instead of going through
            // JsonResult. The returned 200 result carries no content of its own.
            base.Response.ContentType = "application/json";

            using (var writer = new Utf8JsonWriter(base.Response.OutputStream))
            {
            writer.WriteStartArray();

            var serializationContext = new ItemSerializationContext();

            // The last operation in the store's order is treated as the oldest, and its old value
            // becomes the baseline entry.
            var oldestOperation = operations.LastOrDefault();

            foreach (var editOp in operations)
            {
                writer.WriteStartObject();

                // Dates use the round-trip "O" format so they keep full precision and their kind.
                writer.WriteString("date", editOp.Date.ToString("O"));
                writer.WriteString("user", editOp.User.Name);
                writer.WriteBoolean("ai", editOp.User.Ai);
                writer.WriteNumber("version", editOp.MainItem.Version);
                writer.WriteBoolean("undone", editOp.Undone);
                if (itemHistoryIndexes.TryGetValue(editOp.Id, out var itemHistoryIndex))
                    writer.WriteNumber("itemHistoryIndex", itemHistoryIndex);

                writer.WritePropertyName("value");
                // Each value is written twice: once rendered by FieldSerializer for display and
                // once as the stored raw string. serializationContext is shared across all
                // entries.
                _fieldSerializer.WriteFieldValue(field, Sitecore.Context.Site, writer, serializationContext, editOp.Value);
                writer.WriteString("rawValue", editOp.Value);

                writer.WriteEndObject();
            }

            if (oldestOperation != null)
            {
                // The baseline is dated one tick before the oldest operation so that it sorts just
                // before it. DateTime.MinValue is left as it is because subtracting a tick from it
                // would throw.
                var baselineDate = oldestOperation.Date > DateTime.MinValue
                    ? oldestOperation.Date.AddTicks(-1)
                    : oldestOperation.Date;
                // The extra baseline object shows the field's value before the oldest listed edit.
                // It is marked isBaseline, attributed to "Previous value", never undone, and not
                // AI. With no operations the array is empty and no baseline is written.
                writer.WriteStartObject();

                writer.WriteString("date", baselineDate.ToString("O"));
                writer.WriteString("user", "Previous value");
                writer.WriteBoolean("ai", false);
                writer.WriteNumber("version", oldestOperation.MainItem.Version);
                writer.WriteBoolean("undone", false);
                writer.WriteBoolean("isBaseline", true);

                writer.WritePropertyName("value");
                _fieldSerializer.WriteFieldValue(field, Sitecore.Context.Site, writer, serializationContext, oldestOperation.OldValue);
                writer.WriteString("rawValue", oldestOperation.OldValue);

                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            // The writer is disposed, and so flushed to the output stream, after this result is
            // created and before the action returns.
            return new HttpStatusCodeResult(200);
            } // end using writer
        }

        [HttpGet]
        public ActionResult Sites()
        {
            // Returns only the name of every site SiteManager knows about.
            var sites = SiteManager.GetSites()
                .Select(x => new SiteDto { Name = x.Name });
                
            return JsonResult(sites);
        }

        [HttpGet]
        public ActionResult Languages()
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // Languages always come from the master database, whatever the request context.
            var database = Sitecore.Data.Database.GetDatabase("master");
            var languages = LanguageManager.GetLanguages(database);

            // CountryCode falls back to the language code when there is no country and is
            // lower-cased. Name keeps only the text before the first colon, so a display name
            // "A:B" becomes "A".
            var languageList = languages.Select(lang => new LanguageDto
            {
                LanguageCode = lang.Name,
                CountryCode = (LanguageUtils.GetCountryCode(lang) ?? LanguageUtils.GetLanguageCode(lang)).ToLowerInvariant(),
                Name = lang.GetDisplayName().Split(':')[0],
                Icon = Images.GetThemedImageSource(lang.GetIcon(database))
            }).ToList();

            return JsonResult(languageList);
        }

        /// <summary>
        /// Writes an item's fields as a JSON object field map { "FieldName": "value" }
        /// directly into the current writer state.
        /// For picture fields, currently-referenced media items are annotated with their
        /// "Asset Identifier" metadata.
        /// </summary>
        private static void WriteItemFieldMap(Item item, Utf8JsonWriter writer)
        {
            // Fields with an empty value are left out, and picture fields are written with their
            // asset annotations appended.
            writer.WriteStartObject();
            foreach (Field field in FieldSerializer.GetItemFields(item))
            {
                if (!string.IsNullOrEmpty(field.Value))
                {
                    string clipboardValue = field.Value;
                    if (field.TypeKey == "picture")
                    {
                        clipboardValue = AppendAssetIdentifiersToFieldValue(field, item.Database);
                    }
                    writer.WriteString(field.Name, clipboardValue);
                }
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Appends asset identifiers to field values for picture fields.
        /// </summary>
        private static string AppendAssetIdentifiersToFieldValue(Field field, Database database)
        {
            // Starts from the raw field value and returns it unchanged when no asset identifier is
            // found.
            string value = field.Value;

            // Parse field value to get media IDs
            var mediaIds = new List<string>();
            // Any exception from extraction or media lookup is swallowed. Identifiers gathered
            // before the failure are still appended below.
            try
            {
                // Field value format can be JSON or direct ID: {GUID}
                // Try to extract media IDs from the value
                var mediaIdPattern = ExtractMediaIdsFromValue(value);

                foreach (var mediaIdStr in mediaIdPattern)
                {
                    // Only strings that parse as GUIDs are looked up. Media items that are
                    // missing, or whose "Asset Identifier" is empty, add nothing.
                    if (Guid.TryParse(mediaIdStr, out Guid mediaGuid))
                    {
                        Item mediaItem = database.GetItem(new ID(mediaGuid));
                        if (mediaItem != null)
                        {
                            var assetIdField = mediaItem.Fields["Asset Identifier"];
                            if (assetIdField != null && !string.IsNullOrEmpty(assetIdField.Value))
                            {
                                mediaIds.Add(assetIdField.Value);
                            }
                        }
                    }
                }
            }
            catch
            {
                // If parsing fails, just return original value
            }

            if (mediaIds.Count > 0)
            {
                // For example, a value "{guid}" whose media item has identifier A1 becomes "{guid}
                // [Asset IDs: A1]". Several identifiers are joined with ", ".
                value = value + " [Asset IDs: " + string.Join(", ", mediaIds) + "]";
            }

            return value;
        }

        /// <summary>
        /// Extracts media IDs from a field value string.
        /// </summary>
        private static List<string> ExtractMediaIdsFromValue(string value)
        {
            var mediaIds = new List<string>();
            if (string.IsNullOrEmpty(value)) return mediaIds;

            // Attempt to parse as JSON
            if (value.TrimStart().StartsWith("{") && value.Contains("MediaId"))
            {
                try
                {
                    using (var doc = JsonDocument.Parse(value))
                    {
                        // Expects a root "Variants" array whose entries carry a string "MediaId".
                        // Entries without one are skipped, and an entry that is not an object
                        // throws into the catch.
                        if (doc.RootElement.TryGetProperty("Variants", out var variants) &&
                            variants.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var variant in variants.EnumerateArray())
                            {
                                if (variant.TryGetProperty("MediaId", out var mediaIdElement) &&
                                    mediaIdElement.ValueKind == JsonValueKind.String)
                                {
                                    string mediaId = mediaIdElement.GetString();
                                    if (!string.IsNullOrEmpty(mediaId))
                                    {
                                        mediaIds.Add(mediaId);
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Fall back to regex
                }
            }

            // If still empty, search for GUIDs in {GUID} format
            if (mediaIds.Count == 0)
            {
                string pattern = @"\{([0-9A-Fa-f]{8}[-]?[0-9A-Fa-f]{4}[-]?[0-9A-Fa-f]{4}[-]?[0-9A-Fa-f]{4}[-]?[0-9A-Fa-f]{12})\}";
                var matches = System.Text.RegularExpressions.Regex.Matches(value, pattern);

                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    if (match.Groups.Count > 1)
                    {
                        mediaIds.Add(match.Groups[1].Value);
                    }
                }
            }

            return mediaIds;
        }

        /// <summary>
        /// Retrieves a list of people who have visited/viewed an item.
        /// </summary>
        /// <param name="itemId">The item ID.</param>
        /// <param name="language">The language.</param>
        /// <param name="version">The version.</param>
        /// <returns>A JSON array of visitor objects.</returns>
        [HttpGet]
        public ActionResult ItemVisitors([FromUri] Guid itemId, [FromUri] string language, [FromUri] int version)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // The descriptor is used as given, with no lookup of the item in this action.
            var itemDescriptor = new ItemDescriptor(itemId, language, version);

            // Get the visitors using the UserBrowseHistoryStore method
            var visitors = _userBrowseHistoryStore.GetItemVisitors(itemDescriptor, limit: 50);

            return JsonResult(visitors);
        }
    }
}

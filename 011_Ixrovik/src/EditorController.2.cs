/*
 * Handles the editor's HTTP endpoints for releasing field locks, running edit operations, listing
 * image models and suggesting a default folder for generated images. The lock endpoints look up an
 * existing session, release locks through the edit service inside its field-lock scope, clear the
 * session's lock, and rebroadcast the user's sessions. Edit creates the session if it is missing
 * and rebinds the operation to the session's user. It then clears every server-recorded field the
 * browser may have sent before running the operation, either in the background with a 202 response
 * or synchronously. DefaultImageFolder collects the image tools' configurations and passes them to
 * a static selector that picks the folder without touching the stores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Ai;
using Ixrovik.Ai.Functions;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Settings;
using FromBodyAttribute = System.Web.Http.FromBodyAttribute;

namespace Ixrovik
{
    public partial class EditorController : BaseController
    {
        /// <summary>
        /// Releases every lock held by the session named in the request, not one particular field.
        /// Authorization is checked before the body, so an unauthorized caller with no body gets
        /// 401 rather than 400.
        /// </summary>
        [HttpPost]
        public ActionResult ReleaseFieldLocks([FromBody] Ixrovik.Models.LockFieldRequest lockFieldRequest)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (lockFieldRequest == null)
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "A field unlock request is required");

            // The scope is entered before the session lookup, and the using block disposes it on
            // every return, including the early 404 and revoked-session results.
            using (_editService.EnterFieldLockScope())
            {
                // Unlike Edit, this looks up the session without creating one, so an unknown id
                // yields 404 instead of a new empty session.
                var editSession = _sessions.GetSessionIfExists(lockFieldRequest.SessionId);
                if (editSession == null)
                    return new HttpStatusCodeResult(System.Net.HttpStatusCode.NotFound);
                if (!IsValidSession(editSession))
                    return SessionRevokedResult();

                _editService.ReleaseFieldLocks(lockFieldRequest.SessionId);
                Websockets.BroadcastCaretPositionClear(editSession);
                // The session's lock is cleared only after the edit service has released it and
                // the caret clear has been broadcast, so the sessions broadcast below already
                // shows no lock.
                editSession.FieldLock = null;

                // The sessions list is rebroadcast for the session owner's user name, with the
                // isolation setting passed through.
                _sessions.BroadcastSessions(editSession.User.Name, _ixrovikSettings.IsolateSessions());
                return JsonResult("Field lock released");
            }
        }

        /// <summary>
        /// Releases one item/field lock held by any session given as SessionIdToUnlock, not the
        /// caller's own. The target session is not passed through IsValidSession here.
        /// </summary>
        [HttpPost]
        public ActionResult ForceUnlockField([FromBody] ForceUnlockFieldRequest forceUnlockRequest)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            if (forceUnlockRequest == null)
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "A field unlock request is required");

            using (_editService.EnterFieldLockScope())
            {
                var editSession = _sessions.GetSessionIfExists(forceUnlockRequest.SessionIdToUnlock);
                if (editSession == null)
                    return new HttpStatusCodeResult(System.Net.HttpStatusCode.NotFound, "Session not found");

                // The release is attempted only when the target session's current lock matches
                // this exact item and field. Otherwise the request fails with 400, and nothing is
                // released or broadcast.
                if (!FieldLockIdentity.Matches(forceUnlockRequest.Item, forceUnlockRequest.FieldId, editSession.FieldLock))
                    return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Session does not hold a lock on this field");

                try
                {
                    // Only an ArgumentException from the release is turned into a 400 carrying its
                    // message. Any other exception leaves the action unhandled.
                    _editService.ReleaseFieldLock(forceUnlockRequest.Item, forceUnlockRequest.FieldId, forceUnlockRequest.SessionIdToUnlock);
                }
                catch (ArgumentException ex)
                {
                    return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, ex.Message);
                }

                Websockets.BroadcastCaretPositionClear(editSession);
                editSession.FieldLock = null;
                _sessions.BroadcastSessions(editSession.User.Name, _ixrovikSettings.IsolateSessions());
                return JsonResult("Field lock forcefully released");
            }
        }

        /// <summary>
        /// Runs one edit operation for a session. The operation's status fields are set on the
        /// returned object, which is sent back as JSON.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Edit(Guid sessionId, [ModelBinder(typeof(EditOperationModelBinder))] EditOperation operation)
        {
            var addComponentOperation = operation as AddComponentOperation;
            // The stopwatch exists only for add-component operations. For every other operation it
            // is null, which makes each TraceAddComponentHttpProfile call return without logging.
            var addComponentRequestStopwatch = addComponentOperation != null ? Stopwatch.StartNew() : null;

            if (!IsAuthorized())
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.Unauthorized);

            try
            {
                // The license is checked after authorization. An UnauthorizedAccessException is
                // logged as a warning and becomes 403, and no session is touched.
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<EditorController>($"License validation failed: {ex.Message}");
                return ErrorResult(System.Net.HttpStatusCode.Forbidden, "License validation failed");
            }

            // Unlike the unlock endpoints, an unknown session id creates a session. This happens
            // before the null-operation check, so a request with no operation can still add a
            // session.
            var editSession = _sessions.GetOrAddSession(sessionId);
            if (!IsValidSession(editSession))
                return SessionRevokedResult();
            if (operation == null)
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "Edit operation is required");
            // Any user supplied in the request body is replaced by the session's user.
            operation.User = editSession.User;

            // A browser cannot carry a committed-write receipt or a pre-edit layout payload across
            // a request boundary.
            operation.ContentWriteReceipt = null;
            operation.PreviousConditionalLayoutPayload = null;
            operation.RecordedTargetCoordinate = null;
            operation.HistoryUnavailableReason = null;

            // The contract history (all facts past the version-id horizon) and the privileged
            // owner steps are recorded by the server. Never trust them from a browser.
            operation.ContractHistory = null;
            operation.CompositionHistory = null;
            operation.OwnSteps = null;

            // The transaction carries a server-only write fence (compare-and-set preimages and
            // the mutation sequence). A wire-supplied fence must not survive into execution.
            operation.WriteFence = null;

            // For add-component operations, all datasource creation state is reset, including the
            // dispatch-attempted flag, so execution starts as if no datasource step had run.
            if (operation is AddComponentOperation browserCreation)
            {
                browserCreation.DatasourceCreationIntent = null;
                browserCreation.DatasourceAddLayoutReceipt = null;
                browserCreation.DatasourceAddCreationReceipt = null;
                browserCreation.DatasourceAddPartialEvidence = null;
                browserCreation.DatasourceAddDispatchAttempted = false;
            }

            // A delete subtree backup is the server's own authenticated capture.
            if (operation is DeleteItemsOperation deleteOperation)
            {
                // Both the root and the descendant backups are dropped, so any backup used later
                // must be captured on the server during execution.
                deleteOperation.RootBackup = null;
                deleteOperation.DescendantBackups = null;
            }

            try
            {
                // This check runs only after all the wire-supplied server fields have been
                // cleared. A ContentWriteException here is mapped to its own result before
                // anything executes.
                _editService.RequireCapturedExpectationUnlessUnfenced(operation);
            }
            catch (ContentWriteException contentWriteError)
            {
                return ContentWriteErrorResult(contentWriteError);
            }
            // The background path is taken only when the operation is long-running and does not
            // require durable completion. Every other operation, including long-running ones that
            // need durable completion, runs synchronously below.
            if (operation.IsLongRunning && !EditService.RequiresDurableCompletion(operation))
            {
                try
                {
                    // The status fields are set before Execute, so the 202 body reports an
                    // operation that has started at 0% with redo disabled.
                    operation.ExecutionStatus = "executing";
                    operation.ExecutionStarted = DateTime.UtcNow;
                    operation.Progress = 0;
                    operation.StatusMessage = "Starting...";
                    operation.CanRedo = false;
                    var executeError = await _editService.Execute(operation, editSession, isRedo: false, persist: true, runInBackground: true);
                    if (executeError != null)
                    {
                        return ErrorResult(System.Net.HttpStatusCode.BadRequest, executeError);
                    }

                    UndoSupportHelper.PopulateUndoSupport(operation);
                    // Undo is also refused while ExecutionStatus is still "executing". If the
                    // background run has not changed the status by the time the response is built,
                    // the client sees CanUndo false.
                    operation.CanUndo = !operation.Undone && operation.UndoSupported && operation.ExecutionStatus != "executing";
                    // Returns 202 Accepted, because the work may still be running after the
                    // response.
                    Response.StatusCode = 202;
                    return JsonResult(operation);
                }
                catch (ContentWriteException contentWriteError)
                {
                    return ContentWriteErrorResult(contentWriteError);
                }
                catch (Exception ex)
                {
                    // This background path writes no add-component profile lines. Failures are
                    // only logged and returned as 400.
                    _traceLog.Error<EditorController>($"Edit operation '{operation.Type}' failed: {ex.Message}", ex);
                    return ErrorResult(System.Net.HttpStatusCode.BadRequest, ex.Message);
                }
            }
            var editServiceStopwatch = addComponentOperation != null ? Stopwatch.StartNew() : null;
            string error;
            try
            {
                error = await _editService.Execute(operation, editSession, isRedo: false, persist: true, runInBackground: false);
                // Profiles the edit-service phase with result=ok, or with result=error and the
                // returned message.
                TraceAddComponentHttpProfile(
                    addComponentOperation,
                    "http-edit-service",
                    editServiceStopwatch,
                    string.IsNullOrEmpty(error) ? "result=ok" : $"result=error error=\"{error}\"");
            }
            catch (ContentWriteException contentWriteError)
            {
                // A ContentWriteException is caught before the general handler, so it gets its own
                // result and no profile lines.
                return ContentWriteErrorResult(contentWriteError);
            }
            catch (Exception ex)
            {
                // On an exception both phases are profiled: the service call and the whole request
                // since entry.
                TraceAddComponentHttpProfile(addComponentOperation, "http-edit-service", editServiceStopwatch, $"result=exception exception=\"{ex.Message}\"");
                TraceAddComponentHttpProfile(addComponentOperation, "http-edit-total", addComponentRequestStopwatch, $"result=exception exception=\"{ex.Message}\"");
                _traceLog.Error<EditorController>($"Edit operation '{operation.Type}' failed: {ex.Message}", ex);
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, ex.Message);
            }

            if (error != null)
            {
                TraceAddComponentHttpProfile(addComponentOperation, "http-edit-total", addComponentRequestStopwatch, $"result=error error=\"{error}\"");
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, error);
            }

            UndoSupportHelper.PopulateUndoSupport(operation);
            // On the synchronous path the operation has finished, so undo depends only on Undone
            // and UndoSupported.
            operation.CanUndo = !operation.Undone && operation.UndoSupported;
            TraceAddComponentHttpProfile(addComponentOperation, "http-edit-total", addComponentRequestStopwatch, "result=ok");
            return JsonResult(operation);
        }

        /// <summary>
        /// Writes one info line per phase, only for add-component requests that have a stopwatch.
        /// With componentId null the line reads componentId=(pending).
        /// </summary>
        private void TraceAddComponentHttpProfile(AddComponentOperation operation, string phase, Stopwatch stopwatch, string details = null)
        {
            if (operation == null || stopwatch == null)
                return;

            var line = $"[add-component profile] phase={phase} elapsedMs={stopwatch.ElapsedMilliseconds} opId={operation.Id} sessionId={operation.SessionId} mainItem={operation.MainItem?.Id} componentTypeId={operation.ComponentTypeId} componentId={operation.ComponentId ?? "(pending)"} placeholderIndex={operation.PlaceholderIndex} addToSharedLayout={operation.AddToSharedLayout}";
            // The placeholder key and the details are appended only when they are non-blank, so
            // lines without them carry no empty fields.
            if (!string.IsNullOrWhiteSpace(operation.PlaceholderKey))
                line += $" placeholderKey=\"{operation.PlaceholderKey}\"";
            if (!string.IsNullOrWhiteSpace(details))
                line += $" {details}";

            _traceLog.Info<EditorController>(line);
        }

        /// <summary>
        /// Lists image models for the AI feature, with the configured default marked. Returns 403
        /// with the availability error when the "ai" feature is off.
        /// </summary>
        [HttpGet]
        public ActionResult ImageModels()
        {
            if (!IsAuthorized())
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.Unauthorized);

            string availabilityError;
            if (!IsFeatureEnabled("ai", out availabilityError))
                return ErrorResult(System.Net.HttpStatusCode.Forbidden, availabilityError);

            var aiModelStore = ServiceLocator.ServiceProvider.GetRequiredService<IAiModelStore>();
            var providerStore = ServiceLocator.ServiceProvider.GetRequiredService<IAiProviderStore>();
            var rootSettingsStore = ServiceLocator.ServiceProvider.GetRequiredService<IRootSettingsStore>();
            var defaultModelId = rootSettingsStore.Get().DefaultImageModelId;

            var allModels = aiModelStore.GetAll();
            var models = allModels
                .Where(model => model.Kind == AiModelKind.Image)
                .ToList();

            // A configured default that is not an image-kind model is still appended, so that it
            // can be shown. For example, default id X pointing at a text model yields the image
            // models plus X.
            if (defaultModelId.HasValue
                && !defaultModelId.Value.IsEmpty
                && models.All(model => model.Id != defaultModelId.Value))
            {
                // A default id that is not in the model store is skipped silently, but it is still
                // reported as DefaultModelId below.
                var defaultModel = allModels.FirstOrDefault(model => model.Id == defaultModelId.Value);
                if (defaultModel != null)
                {
                    models.Add(defaultModel);
                }
            }

            // The options are sorted by provider name, then model name, ignoring case, with nulls
            // treated as empty. Models without a provider therefore come first.
            var response = new ImageModelsResponse
            {
                DefaultModelId = defaultModelId.HasValue && !defaultModelId.Value.IsEmpty ? defaultModelId.Value.Value.ToString() : null,
                Models = models
                    .Select(model =>
                    {
                        // The name shown is ModelName when it is non-blank, otherwise DisplayName,
                        // otherwise Key.
                        var option = new ImageModelOptionResponse
                        {
                            Id = model.Id.Value.ToString(),
                            Name = string.IsNullOrWhiteSpace(model.ModelName) ? (model.DisplayName ?? model.Key) : model.ModelName
                        };
                        // ProviderName is null when the model has no provider id, the id is empty,
                        // or the provider store returns nothing.
                        option.ProviderName = model.ProviderId.HasValue && !model.ProviderId.Value.IsEmpty
                            ? providerStore.Get(model.ProviderId.Value)?.Name
                            : null;
                        option.IsDefault = defaultModelId.HasValue && model.Id == defaultModelId.Value;
                        return option;
                    })
                    .OrderBy(model => model.ProviderName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(model => model.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };

            return JsonResult(response);
        }

        /// <summary>
        /// Suggests where generated images should be saved in the given store. Always answers 200
        /// with a possibly partial response once the feature and store checks pass.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> DefaultImageFolder(string language, string store)
        {
            if (!IsAuthorized())
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.Unauthorized);

            string availabilityError;
            if (!IsFeatureEnabled("ai", out availabilityError))
                return ErrorResult(System.Net.HttpStatusCode.Forbidden, availabilityError);

            if (string.IsNullOrWhiteSpace(store))
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "store is required: the content store whose media folders are suggested");

            // A blank language falls back to the ambient language. Otherwise the name is
            // normalized before use.
            var languageName = string.IsNullOrWhiteSpace(language)
                ? AmbientLanguageOrDefault
                : LanguageNameFormat.Normalize(language);

            var response = new DefaultImageFolderResponse();
            try
            {
                var placement = ContractAgentMedia.PlacementOf(ContractBrowseTree.StoreIdNamed(store));
                response.Placement = placement switch
                {
                    MediaPlacement.Store => "store",
                    MediaPlacement.Folder => "folder",
                    _ => "none"
                };
                // Only stores whose media placement is Folder get a folder lookup. For "store" and
                // "none" the response carries just the placement.
                if (placement != MediaPlacement.Folder)
                    return JsonResult(response);

                // The folder is resolved for the ambient user's name, which is used to find that
                // user's own subfolder.
                var (folder, isUserFolder) = await ResolveDefaultImageFolderAsync(store, languageName, AmbientUser.UserName);
                if (folder != null)
                {
                    response.FolderId = folder.Reference.ItemId.ToString();
                    response.Path = folder.Place;
                    response.IsUserFolder = isUserFolder;
                }
            }
            catch (Exception ex)
            {
                // A suggestion is best-effort; a closed store or a missing folder must not fail the dialog.
                _traceLog.Error<EditorController>($"DefaultImageFolder failed: {ex.Message}", ex);
            }

            // After a caught exception the response may already hold Placement but no folder
            // fields.
            return JsonResult(response);
        }

        /// <summary>
        /// The folder generated images are saved to by default, resolved (storage-neutral) from the
        /// selected store. Collects the image tools' configurations from the default agent profile and
        /// the tool store and hands them, with the profile-wide default folder, to
        /// <see cref="SelectDefaultImageFolderAsync"/>. The returned flag reports whether the user's own
        /// subfolder was chosen, so it can be pre-selected as the target.
        /// </summary>
        private async Task<(ContentStub Folder, bool IsUserFolder)> ResolveDefaultImageFolderAsync(string storeId, string language, string userName)
        {
            var profile = AiHelper.GetDefaultAgentProfile();

            // Only the generate-image and edit-image tool templates count. Configurations with any
            // other template are ignored.
            var imageToolTemplateIds = new HashSet<Guid> { GenerateImageFunction.GenerateImageToolTemplateId, EditImageFunction.EditImageToolTemplateId };
            var toolConfigs = new List<AgentToolConfig>();
            var seen = new HashSet<SettingsId>();

            void add(AgentToolConfig tool)
            {
                if (tool == null || !imageToolTemplateIds.Contains(tool.TemplateId))
                    return;
                // A tool with a non-empty id is kept only the first time that id is seen. Tools
                // without an id are never deduplicated.
                if (tool.Id != null && !tool.Id.IsEmpty && !seen.Add(tool.Id))
                    return;
                toolConfigs.Add(tool);
            }

            // The profile's always-available tools plus its on-demand tools.
            if (profile != null)
            {
                try
                {
                    // If reading the profile throws partway through, the tools already added are
                    // kept, and the tool store is still read.
                    foreach (var (_, tool) in profile.GetToolsByName().Values)
                        add(tool);
                    foreach (var (_, tool) in profile.GetOnDemandToolsByName().Values)
                        add(tool);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<EditorController>($"DefaultImageFolder: could not read profile tools: {ex.Message}");
                }
            }

            try
            {
                // GetService is used instead of GetRequiredService, and the provider is
                // null-checked, so a missing tool store adds no tools rather than failing.
                var toolStore = ServiceLocator.ServiceProvider?.GetService<IAgentToolStore>();
                if (toolStore != null)
                {
                    foreach (var tool in toolStore.GetAll())
                        add(tool);
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<EditorController>($"DefaultImageFolder: could not read the tool store: {ex.Message}");
            }

            // The records referenced by the collected configurations and the profile folder are
            // prefetched before selection.
            await PersonReadPrefetch.PrefetchStoredAsync(PersonReadPrefetch.NamesOfRecords(new object[] { toolConfigs, profile?.DefaultMediaFolder }));
            // The order of toolConfigs matters downstream: always-available profile tools, then
            // on-demand tools, then tool-store entries.
            return await SelectDefaultImageFolderAsync(toolConfigs, profile?.DefaultMediaFolder, storeId, language, userName);
        }

        /// <summary>
        /// The pure fallback-ordering core, extracted so it is unit-testable without the tool stores
        /// or the profile: over the configured default folders (each resolved storage-neutrally from
        /// the selected <paramref name="storeId"/>, its folder id and the language), prefers the
        /// user's existing subfolder in a per-user default folder, then the first other configured
        /// default folder, then the profile-wide default folder. Returns no folder when none of those
        /// resolves.
        /// </summary>
        internal static async Task<(ContentStub Folder, bool IsUserFolder)> SelectDefaultImageFolderAsync(
            IEnumerable<AgentToolConfig> toolConfigs, string profileDefaultMediaFolder, string storeId, string language, string userName)
        {
            // The HTTP action rejects a blank store earlier, but this guard also covers direct
            // calls, such as from tests.
            if (string.IsNullOrWhiteSpace(storeId))
                throw new ArgumentException("The content store is required.", nameof(storeId));
            var resolvedStoreId = ContractBrowseTree.StoreIdNamed(storeId);
            // Tools without a non-empty folder id, and folders that cannot be described in this
            // store and language, are dropped. Input order is kept.
            var defaultFolders = toolConfigs
                .Where(tool => tool.DefaultMediaFolderId.HasValue && tool.DefaultMediaFolderId.Value != Guid.Empty)
                .Select(tool => (Tool: tool, Folder: ContractBrowseTree.Describe(resolvedStoreId, tool.DefaultMediaFolderId.Value, language)))
                .Where(x => x.Folder is not null)
                .ToList();

            // With no user folder name, the per-user search is skipped and selection falls through
            // to the first default folder.
            var userFolderName = BaseImageGenerationFunction.GetUserFolderName(resolvedStoreId, userName);
            if (!string.IsNullOrEmpty(userFolderName))
            {
                foreach (var entry in defaultFolders)
                {
                    // Only tools set to create user folders are searched for the user's subfolder.
                    if (!entry.Tool.CreateUserFolders)
                        continue;
                    // The children are listed with a cap of 10000, so a user folder beyond that
                    // many children is not found.
                    var children = await ContractBrowseTree.ChildrenOfAsync(entry.Folder.Reference.StoreId,
                        entry.Folder.Reference.ItemId, language, 10000);
                    // The child names are matched to the user folder name ignoring case, and the
                    // first per-user default folder with a match wins. For example, tool A (no
                    // user folders, folder F1) and tool B (user folders, folder F2 with a child
                    // named after the user) return F2's child with true. Without that child, F1 is
                    // returned with false.
                    var userFolder = children?.FirstOrDefault(child =>
                        string.Equals(child.Name, userFolderName, StringComparison.OrdinalIgnoreCase));
                    if (userFolder is not null)
                        return (userFolder, true);
                }
            }

            // The second pass takes the first resolvable default folder whether or not its tool
            // creates user folders.
            foreach (var entry in defaultFolders)
            {
                if (entry.Folder is not null)
                    return (entry.Folder, false);
            }

            // The profile folder is used only when its text parses as a Guid that describes a
            // folder in this store. Otherwise no folder is returned.
            if (Guid.TryParse(profileDefaultMediaFolder, out var profileFolderId))
            {
                var profileFolder = ContractBrowseTree.Describe(resolvedStoreId, profileFolderId, language);
                if (profileFolder is not null)
                    return (profileFolder, false);
            }

            return (null, false);
        }
    }
}

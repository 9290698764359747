using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Ixrovik;
using Ixrovik.Agents;
using Ixrovik.Agents.Memory;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Utils;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using ErrorResponse = Ixrovik.Models.ErrorResponse;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Controller for AI agent operations including text completion,
    /// prompt handling, and session management.
    /// </summary>
    public partial class AgentController : BaseController
    {
[HttpDelete]
public ActionResult DeleteMemory(Guid memoryId, string language = null, string scopeStore = null, int? version = null)
{
    try
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        var userName = _editService.GetUser().Name;
        // The stored scope of the entry chooses the delete path, not the caller's parameters.
        // Content-item entries go through the subtree check with the request's store, language and
        // version, and all others are deleted per user.
        var entryScope = _agentMemoryService.GetEntryScope(memoryId, out var entryScopeId);
        if (!entryScope.HasValue)
        {
            // A missing entry is reported in the JSON body with the default HTTP status, in the
            // same shape as a failed delete, so clients read Success instead of the status code.
            return Json(new ErrorResponse
            {
                Success = false,
                Error = $"Memory entry {memoryId:D} was not found."
            }, JsonRequestBehavior.AllowGet);
        }

        var result = entryScope == AgentMemoryScope.Subtree
                         ? _agentMemoryService.DeleteSubtreeEntry(
                               new MemoryAccessContext(userName, entryScopeId ?? Guid.Empty,  scopeStore, language, version),
                               memoryId)
                         : _agentMemoryService.DeleteEntry(userName, memoryId);
        if (!result.Success)
        {
            return Json(new ErrorResponse
            {
                Success = false,
                Error = result.Error
            }, JsonRequestBehavior.AllowGet);
        }

        return JsonResult(new SuccessResponse { Success = true });
    }
    catch (Exception ex)
    {
        _traceLog.Error<AgentController>($"Error deleting memory entry {memoryId}", ex);
        // Unlike the other endpoints, the raw exception message is returned here without
        // SanitizeErrorMessage.
        return Json(new ErrorResponse
        {
            Success = false,
            Error = ex.Message
        }, JsonRequestBehavior.AllowGet);
    }
}

        private static AgentMemoryDto ToMemoryDto(AgentMemoryEntry entry)
        {
            return ToMemoryDto(entry, null);
        }

        private static AgentMemoryDto ToMemoryDto(AgentMemoryEntry entry,
                                                  IReadOnlyDictionary<Guid, string> scopePaths)
        {
            string scopePath = null;
            // ScopePath stays null when the entry has no scope id, when no lookup is given (the
            // one-argument overload), or when the id is not in the lookup.
            if (entry.ScopeId.HasValue && scopePaths != null)
            {
                scopePaths.TryGetValue(entry.ScopeId.Value, out scopePath);
            }

            return new AgentMemoryDto
            {
                Id = entry.Id,
                ProfileId = entry.ProfileId,
                ScopeId = entry.ScopeId,
                ScopeStore = entry.ScopeStore,
                ScopePath = scopePath,
                Scope = AgentMemoryRules.DescribeScope(entry).ToString().ToLowerInvariant(),
                Languages = AgentMemoryRules.ParseLanguages(entry.Languages).ToList(),
                LoadMode = AgentMemoryRules.NormalizeLoadMode(entry.LoadMode),
                Title = entry.Title,
                Content = entry.Content,
                CreatedBy = AgentMemoryRules.ResolveAuthor(entry),
                CreatedDate = entry.CreatedDate,
                UpdatedDate = entry.UpdatedDate
            };
        }

        [HttpGet]
        // Attachment images are rendered through a direct <img>, which cannot
        // carry the bearer header, so there is no per-file ACL here: the
        // unguessable GUID, the owning-agent check and the image allowlist
        // keep access scoped.
public async Task<ActionResult> DocumentImage(Guid agentId, Guid documentId)
{
    try
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        var document = await _documentRepository.GetDocumentByIdAsync(documentId);
        // A document id that exists but belongs to another agent gets the same 404 as a missing
        // one, so the response does not show whether the GUID exists elsewhere.
        if (document == null || !AgentDocumentAccessPolicy.BelongsToAgent(agentId, document.AgentId))
        {
            return new HttpNotFoundResult("Image not found");
        }

        // The agent is loaded only after the document is tied to agentId, and access is checked on
        // that agent. Either failure answers 404, never 401, so a denied caller cannot tell a
        // hidden image from an absent one.
        var agent = await _agentRepository.GetAgentAsync(agentId);
        if (agent == null || !await CanAccessAgent(agent, _editService.GetUser().Name))
        {
            return new HttpNotFoundResult("Image not found");
        }

        // Serve from the stored bytes, never the unvalidated Content-Type
        // (Stored XSS, CWE-79).
        var mediaType = AgentDocumentRasterImages.Sniff(document.FileContent);
        if (mediaType == null)
        {
            return new HttpStatusCodeResult(HttpStatusCode.UnsupportedMediaType,
                                            "Not a PNG, JPEG, GIF or WebP image");
        }

        // The size cap of 5242880 bytes is 5 × 1024 × 1024, that is 5 MB. It is checked after
        // sniffing, so a non-image of any size gets 415 and an oversized image gets 413.
        if (document.FileContent.Length > 5242880L)
        {
            return new HttpStatusCodeResult(HttpStatusCode.RequestEntityTooLarge,
                                            "Image larger than 5 MB");
        }

        // nosniff stops the browser from reinterpreting the body as another type; the Content-Type
        // sent is the sniffed raster type, so the header keeps the two in agreement.
        Response.AddHeader("X-Content-Type-Options", "nosniff");
        // no-store keeps image bytes out of shared and browser caches, so a later access change
        // applies on the next request.
        Response.AddHeader("Cache-Control", "no-store");
        return File(document.FileContent, mediaType);
    }
    catch (Exception ex)
    {
        _traceLog.Error<AgentController>($"Error serving document image {documentId} of agent {agentId}", ex);
        return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Image unavailable");
    }
}

[HttpGet]
public async Task<ActionResult> DownloadDocument(Guid documentId)
{
    try
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        var document = await _documentRepository.GetDocumentByIdAsync(documentId);
        if (document == null)
        {
            return new HttpNotFoundResult("Document not found");
        }

        // Access here is decided by the agent that owns the document, not by any agent id the
        // caller sends. Unlike DocumentImage, a denied caller gets 401 while a missing document
        // gets 404.
        var agent = await _agentRepository.GetAgentAsync(document.AgentId);
        var userName = _editService.GetUser().Name;
        if (agent == null || !await CanAccessAgent(agent, userName))
        {
            return new HttpUnauthorizedResult();
        }

        // The stored ContentType and FileName are passed through; without a content type the bytes
        // go out as application/octet-stream.
        return File(document.FileContent, document.ContentType ?? "application/octet-stream", document.FileName);
    }
    catch (Exception ex)
    {
        _traceLog.Error<AgentController>($"Error downloading document {documentId}", ex);
        return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
    }
}



        [HttpGet]
        public async Task<ActionResult> GetPageSummary(Guid pageId, string store, string language = "en")
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                // A store GUID plus a language, describing exactly the told
                // page. No location lookup: exact store membership decides.
                if (!AgentToolArguments.IsExactStore(store))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest,
                                                    "An exact content store id (store) is required.");
                }

                // The read operation must be provided for the request; without it the endpoint
                // throws, and the outer catch turns that into a 500.
                var readOperations = _readOperations
                    ?? throw new InvalidOperationException(
                        "The page summary requires an owned request read operation.");
                var operation = await readOperations.OpenAsync(CancellationToken.None);
                // The operation is disposed in finally, so it is released on the not-found return,
                // on success and when summary generation throws.
                try
                {
                    // A null language falls back to "en" for the lookup, while the response echoes
                    // the language as it was received, which can be null.
                    var page = SummaryPage(operation, store, pageId, language ?? "en");
                    if (page is null)
                    {
                        return new HttpNotFoundResult("Page not found");
                    }

                    var pageDescription = DescribeSummaryPage(operation, page, _traceLog);

                    var summary = await _textCompletionService.GeneratePageSummary(
                        pageDescription,
                        page.Name);

                    var result = new PageSummaryResponse
                    {
                        PageId = pageId,
                        ItemName = page.Name,
                        DisplayName = page.DisplayName,
                        Path = page.Place,
                        TemplateName = page.Schema.DisplayName,
                        PageSummary = summary,
                        Language = language
                    };

                    return JsonResult(result);
                }
                finally
                {
                    if (operation != null)
                    {
                        await operation.DisposeAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error generating page summary for {pageId}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError,
                    SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Describes the page an agent was told: the exact store on its exact
        /// language, never the concrete content language across all stores.
        /// </summary>
        internal static ContentStub SummaryPage(EditorContentReadOperation operation,
                                                string storeId,
                                                Guid pageId,
                                                string language)
        {
            // An unregistered store yields null, which the caller turns into 404, in the same way
            // as an unknown page.
            if (string.IsNullOrWhiteSpace(storeId) || operation.FindRegistration(storeId) == null)
            {
                return null;
            }

            var page = operation.SearchReads.DescribeIn(storeId, pageId, language);
            // The read check runs on the locale of the page that was found, not the requested
            // language. Any answer other than true, including null, hides the page.
            return page == null
                || ContractAccess.MayReadPair(storeId, pageId, page.Reference.Locale) != true
                ? null : page;
        }

        /// <summary>
        /// Describes the resolved page for agent prompt input.
        /// </summary>
        internal static string DescribeSummaryPage(EditorContentReadOperation operation,
                                                   ContentStub item,
                                                   ITraceLog traceLog)
        {
            return ItemTextDescriber.Describe(
                item,
                describeChildItems: true,
                componentsProviderFactory: operation.Components,
                schemaFactory: operation.Schemas,
                traceLog: traceLog,
                reads: operation.SearchReads);
        }

        /// <summary>
        /// Retrieves a simple text completion based on input text.
        /// </summary>
        /// <returns>ActionResult containing the completion</returns>
        [HttpPost]
        public async Task<ActionResult> GetTextCompletion(string textToComplete, string contextInfo = null,
                                                          Guid? itemId = null, string language = null,
                                                          string scopeStore = null, int? version = null)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                // Accept both legacy form parameters and the canonical JSON body.
                if (string.IsNullOrWhiteSpace(textToComplete))
                {
                    var body = ReadJsonBody<GetTextCompletionRequest>();
                    // TextToComplete comes only from the body on this path, so an empty body
                    // leaves it empty and the next check returns 400.
                    textToComplete = body?.TextToComplete;
                    contextInfo = body?.ContextInfo ?? contextInfo;
                    itemId = body?.ItemId ?? itemId;
                    language = body?.Language ?? language;
                    scopeStore = body?.ScopeStore ?? scopeStore;
                    version = body?.Version ?? version;
                }

                if (string.IsNullOrWhiteSpace(textToComplete))
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "textToComplete parameter is required");
                }

                var contentGuidance = ResolveCompletionGuidance(itemId, language, scopeStore, version);
                var completion = await _textCompletionService.GetTextCompletion(textToComplete, contextInfo, contentGuidance);

                var resp = new GetTextCompletionResponse
                {
                    Completion = completion
                };

                return JsonResult(resp);
            }
            catch (Exception ex)
            {
                // The log line includes the full prompt text, so whatever the editor typed ends up
                // in the trace log.
                _traceLog.Error<AgentController>("Error generating text completion for " + textToComplete, ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError,
                    SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Resolves subtree memory guidance for the authenticated web-editor user
        /// so human content prompts share the same memory source as AI-generated completions.
        /// </summary>
        private string ResolveCompletionGuidance(Guid? itemId, string language,
                                                 string scopeStore, int? version)
        {
            // Without an item id, or with an empty one, no memory lookup happens and the
            // completion runs without guidance.
            if (!itemId.HasValue || itemId == Guid.Empty)
            {
                return null;
            }

            try
            {
                var user = _editService.GetUser();
                var guidContext = new MemoryAccessContext(
                    user?.Name,       itemId.Value, scopeStore, language, version);
                var memory = _agentMemoryService.GetSubtreeEntries(guidContext);

                return memory.HasEntries
                    ? AgentMemoryPromptFormatter.BuildGuidanceInstruction(memory.Entries, 2000)
                    : null;
            }
            catch (Exception ex)
            {
                // Guidance is optional; a resolution failure must not block
                // text generation for the editor.
                _traceLog.Warn<AgentController>(
                    $"Failed to resolve content guidance for item {itemId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Response model for text completion endpoint
        /// </summary>
        public class GetTextCompletionResponse
        {
            public string Completion { get; set; }
        }

        public class GetTextCompletionRequest
        {
            [JsonProperty("textToComplete")]
            public string TextToComplete { get; set; }

            [JsonProperty("contextInfo")]
            public string ContextInfo { get; set; }

            [JsonProperty("itemId")]
            public Guid? ItemId { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            /// <summary>
            /// ScopeStore and Version have no JsonProperty, so Newtonsoft binds them by member
            /// name, matching case-insensitively on read.
            /// </summary>
            public string ScopeStore { get; set; }

            public int? Version { get; set; }
        }

        public partial class GuidanceActionCompletedRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }
        }

        public class AgentOperationAllowancesResponse
        {
            [JsonProperty("content")]
            public List<AgentContentAllowanceDto> Content { get; set; }

            [JsonProperty("filesystem")]
            public List<AgentFilesystemAllowanceDto> Filesystem { get; set; }
        }

        public class AgentContentAllowanceDto
        {
            [JsonProperty("store")]
            public string Store { get; set; }

            [JsonProperty("itemId")]
            public string ItemId { get; set; }

            [JsonProperty("itemPath")]
            public string ItemPath { get; set; }

            [JsonProperty("operationType")]
            public string OperationType { get; set; }

            [JsonProperty("scopeType")]
            public string ScopeType { get; set; }

            [JsonProperty("source")]
            public string Source { get; set; }

            [JsonProperty("grantedBy")]
            public string GrantedBy { get; set; }

            [JsonProperty("grantedAt")]
            public DateTime GrantedAt { get; set; }
        }

        public class AgentFilesystemAllowanceDto
        {
            [JsonProperty("normalizedPath")]
            public string NormalizedPath { get; set; }

            [JsonProperty("operationType")]
            public string OperationType { get; set; }

            [JsonProperty("source")]
            public string Source { get; set; }

            [JsonProperty("grantedBy")]
            public string GrantedBy { get; set; }

            [JsonProperty("grantedAt")]
            public DateTime GrantedAt { get; set; }
        }

        /// <summary>
        /// Request model for updating session settings
        /// </summary>
        public class UpdateSettingsRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("model")]
            public string Model { get; set; }

            [JsonProperty("mode")]
            public string Mode { get; set; }

            [JsonProperty("reasoningEffort")]
            public string ReasoningEffort { get; set; }

            [JsonProperty("profileId")]
            public Guid? ProfileId { get; set; }

            [JsonProperty("profileName")]
            public string ProfileName { get; set; }
        }

        /// <summary>
        /// Request model for switching a live agent to another profile.
        /// </summary>
        [PreserveNames]
        public class SwitchProfileRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("targetProfileId")]
            public Guid TargetProfileId { get; set; }

            [JsonProperty("reason")]
            public string Reason { get; set; }
        }

        [PreserveNames]
        public class SwitchProfileResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("noChange")]
            public bool NoChange { get; set; }

            [JsonProperty("error")]
            public string Error { get; set; }

            [JsonProperty("newProfileId")]
            public Guid NewProfileId { get; set; }

            [JsonProperty("newProfileName")]
            public string NewProfileName { get; set; }

            [JsonProperty("isOriginalProfile")]
            public bool IsOriginalProfile { get; set; }
        }

        /// <summary>
        /// Request model for closing an agent session
        /// </summary>
        public class CloseAgentRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }
        }

        /// <summary>
        /// Request model for adding an agent member
        /// </summary>
        public class AddAgentMemberRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("memberType")]
            public string MemberType { get; set; }

            [JsonProperty("memberIdentifier")]
            public string MemberIdentifier { get; set; }

            [JsonProperty("accessLevel")]
            public string AccessLevel { get; set; }
        }

        /// <summary>
        /// Request model for removing an agent member
        /// </summary>
        public class RemoveAgentMemberRequest
        {
            [JsonProperty("memberId")]
            public Guid MemberId { get; set; }
        }

        /// <summary>
        /// Request model for cancelling an agent
        /// </summary>
        public class CancelAgentRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("reason")]
            public string Reason { get; set; }

            [JsonProperty("source")]
            public string Source { get; set; }
        }

        /// <summary>
        /// Inherits every AiPrompt field; only the queued prompt id is added to select which queued
        /// entry is pushed.
        /// </summary>
        public class PushQueuedPromptRequest : AiPrompt
        {
            [JsonProperty("queuedPromptId")]
            public Guid QueuedPromptId { get; set; }
        }

        public class DeleteQueuedPromptRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("queuedPromptId")]
            public Guid QueuedPromptId { get; set; }
        }

        public class ApproveToolCallRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("messageId")]
            public Guid MessageId { get; set; }

            [JsonProperty("toolCallId")]
            public string ToolCallId { get; set; }

            [JsonProperty("note")]
            public string Note { get; set; }
        }

        public class ApproveToolCallBatchItem
        {
            [JsonProperty("messageId")]
            public Guid MessageId { get; set; }

            [JsonProperty("toolCallId")]
            public string ToolCallId { get; set; }

            [JsonProperty("note")]
            public string Note { get; set; }
        }

        /// <summary>
        /// Request model for approving multiple tool calls in one go.
        /// Each entry references a distinct assistant message containing a pending
        /// non-verdict tool-call request. The audit trail stays one explicit record
        /// per approved tool call.
        /// </summary>
        public class ApproveToolCallsRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("toolCalls")]
            public List<ApproveToolCallBatchItem> ToolCalls { get; set; }
        }

        public class ApproveToolCallsResponse : SuccessResponse
        {
            [JsonProperty("approvedToolCallIds")]
            public List<string> ApprovedToolCallIds { get; set; }
        }

        public class RejectToolCallRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("messageId")]
            public Guid MessageId { get; set; }

            [JsonProperty("toolCallId")]
            public string ToolCallId { get; set; }

            [JsonProperty("note")]
            public string Note { get; set; }
        }

        /// <summary>
        /// Request model for updating session context
        /// </summary>
        public class UpdateContextRequest : AgentContextData
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }
        }

        /// <summary>
        /// Request model for persisting an uncommitted draft agent before first send.
        /// </summary>
        public class PersistDraftAgentRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("sessionId")]
            public Guid SessionId { get; set; }

            [JsonProperty("profileId")]
            public Guid ProfileId { get; set; }

            [JsonProperty("mode")]
            public string Mode { get; set; }

            [JsonProperty("reasoningEffort")]
            public string ReasoningEffort { get; set; }

            [JsonProperty("model")]
            public string Model { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("context")]
            public AgentContextData Context { get; set; }
        }

        /// <summary>
        /// Request model for updating the persisted skill bundle composition for an agent session.
        /// </summary>
        public class UpdateAgentSkillRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("skillId")]
            public Guid SkillId { get; set; }
        }

        /// <summary>
        /// Request model for updating per-agent cost limit
        /// </summary>
        public class UpdateCostLimitRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("action")]
            public string Action { get; set; }

            [JsonProperty("amount")]
            public decimal? Amount { get; set; }
        }

        /// <summary>
        /// Convenience class for sending queries.
        /// </summary>
        public class AiPrompt
        {
            [JsonProperty("message")]
            public string Message { get; set; }

            /// <summary>
            /// Model is a Guid here, while UpdateSettingsRequest and PersistDraftAgentRequest carry
            /// the model as a string.
            /// </summary>
            [JsonProperty("model")]
            public Guid? Model { get; set; }

            [JsonProperty("sessionId")]
            public Guid SessionId { get; set; }

            /// <summary>
            /// Agent profile id, recorded in metadata at the first send.
            /// </summary>
            [JsonProperty("profileId")]
            public Guid ProfileId { get; set; }

            /// <summary>
            /// The agent's mode slug — Direct/Plan/Code/Highlight, or any
            /// other mode configured on its profile. Drives the tool policy
            /// and any prompt templates bound to the mode.
            /// </summary>
            [JsonProperty("mode")]
            public string Mode { get; set; }

            /// <summary>
            /// OpenAI reasoning effort: minimal, low, medium, high or xhigh.
            /// Applied the same way as mode changes — a different value creates
            /// a new agent revision. Absent or empty means auto: the server
            /// derives the effort from the mode and adds it to the request.
            /// Only recorded in metadata when the user chose it explicitly,
            /// so an auto-derived value may differ from revision to revision.
            /// </summary>
            [JsonProperty("reasoningEffort")]
            public string ReasoningEffort { get; set; }

            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("profile")]
            public string Profile { get; set; }

            [JsonProperty("deterministic")]
            public bool? Deterministic { get; set; }

            [JsonProperty("seed")]
            public int? Seed { get; set; }

            [JsonProperty("stream")]
            public bool? Stream { get; set; }

            [JsonProperty("context")]
            public AgentContextData Context { get; set; }

            [JsonProperty("messages")]
            public List<ChatMessage> Messages { get; set; }

            /// <summary>
            /// Client-generated UUID for the user message. Persisted so a retried
            /// send can be rejected if an identical user payload was already stored.
            /// </summary>
            [JsonProperty("clientMessageId")]
            public string ClientMessageId { get; set; }

            /// <summary>
            /// Binary attachments (e.g. PDFs) forwarded to the provider alongside
            /// the user message.
            /// </summary>
            [JsonProperty("attachments")]
            public List<AgentMessageAttachment> Attachments { get; set; }
        }

        /// <summary>
        /// Request model for starting an image edit/generation request.
        /// The image must already be stored server-side; the agent receives
        /// the backend references and must not receive raw Base64 image bytes.
        /// </summary>
public class StartAiImageEditRequest
{
    [JsonProperty("agentId")]
    public Guid AgentId { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("sessionId")]
    public Guid SessionId { get; set; }

    [JsonProperty("mode")]
    public string Mode { get; set; }

    [JsonProperty("context")]
    public AgentContextData Context { get; set; }
}

        /// <summary>
        /// Request model for starting a suggestion pass.
        /// Uses the behavioral Suggestion mode: a direct response to context
        /// that writes suggestion documents via the document tool rather than
        /// editing into the page.
        /// </summary>
        public class StartSuggestionAgentRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("sessionId")]
            public Guid SessionId { get; set; }

            [JsonProperty("context")]
            public AgentContextData Context { get; set; }
        }

        /// <summary>
        /// Request model for renaming an agent session
        /// </summary>
        public class RenameAgentRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }
        }

        /// <summary>
        /// Request model for deleting an agent session
        /// </summary>
        public class DeleteAgentRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }
        }

        /// <summary>
        /// Request model for creating or updating an agent memory entry.
        /// </summary>
        public class SaveMemoryRequest
        {
            [JsonProperty("id")]
            public Guid? Id { get; set; }

            [JsonProperty("profileId")]
            public Guid ProfileId { get; set; }

            [JsonProperty("scopeId")]
            public Guid? ScopeId { get; set; }

            [JsonProperty("scopeStore")]
            public string ScopeStore { get; set; }

            [JsonProperty("version")]
            public int? Version { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            /// <summary>
            /// EntryLanguages lists the languages the entry applies to, while Language describes
            /// the request context, alongside ScopeStore and Version.
            /// </summary>
            [JsonProperty("entryLanguages")]
            public List<string> EntryLanguages { get; set; }

            [JsonProperty("loadMode")]
            public string LoadMode { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("content")]
            public string Content { get; set; }
        }
    }
}

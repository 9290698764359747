/*
 * Serves HTTP endpoints for an agent's document store and two text-generation helpers, and
 * declares the JSON request and response shapes that the controller's actions bind to. Each action
 * checks IsAuthorized first. It then loads the agent or document through the repositories and
 * checks per-agent rights, using CanManageAgent for changes and CanAccessAgent for reads, before
 * it touches stored data. UploadDocument creates the agent record itself when none exists for the
 * given id, so files can reach an agent that was not saved before. Each action catches its own
 * failures and logs them through _traceLog; the document JSON actions report them as an
 * ErrorResponse, while the file, page and completion actions return HTTP status codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Tools;
using Ixrovik.Jobs;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Utils;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Ai
{
    public partial class AgentController : BaseController
    {
        // Add document upload endpoint  
        [HttpPost]
        public async Task<ActionResult> UploadDocument(Guid agentId, Guid? profileId = null)
        {
            // Any exception in the body, including one from text extraction or storage, is logged
            // and returned as an ErrorResponse carrying ex.Message.
            try
            {
                // The general authorization and AI feature checks run before the repository
                // lookup, so a caller who fails them never reaches the branch below that creates
                // an agent record.
                if (!IsAuthorized()) return new HttpUnauthorizedResult();
                // EnsureAiFeatureAccess hands back a result to return, or null to let the upload
                // continue.
                var deniedAction = EnsureAiFeatureAccess();
                if (deniedAction != null) return deniedAction;

                // A null result here is not an error: the branch below creates the agent under the
                // agentId the caller supplied.
                var agent = await _agentRepository.GetAgentAsync(agentId, false, false);
                
                // If agent doesn't exist, create it (for draft agents that haven't been persisted yet)
                if (agent == null)
                {
                    // The current user becomes the owner of the created agent, through UserId and
                    // UserDisplayName.
                    var user = _editService.GetUser();
                    // newAgentProfile stays null when no profileId is given, when it is
                    // Guid.Empty, or when AgentProfile.Load finds nothing; CostLimit is then read
                    // with ?. and stays null.
                    AgentProfile newAgentProfile = null;
                    string profileName = null;
                    
                    // Load profile name if profileId provided
                    if (profileId.HasValue && profileId.Value != Guid.Empty)
                    {
                        // Load can return null for an unknown id, which is checked on the next
                        // line before Name is read.
                        newAgentProfile = AgentProfile.Load(profileId.Value);
                        if (newAgentProfile != null)
                        {
                            profileName = newAgentProfile.Name;
                        }
                    }

                    // The record keeps the client's agentId rather than a fresh Guid, so later
                    // calls with that id find it. Its SessionId is new, it starts as New and
                    // Private, and ProfileId is kept from the request even when Load returned
                    // null, so ProfileName can be null while ProfileId is set.
                    var newAgent = new Agent
                    {
                        Id = agentId,
                        Name = "New Agent Chat",
                        SessionId = Guid.NewGuid(),
                        UserId = user.Name,
                        UserDisplayName = user.FullName,
                        ProfileId = profileId.HasValue && profileId.Value != Guid.Empty ? profileId.Value : (Guid?)null,
                        ProfileName = profileName,
                        Status = AgentChatStatus.New,
                        CreatedDate = DateTime.UtcNow,
                        UpdatedDate = DateTime.UtcNow,
                        Context = new AgentContextData(),
                        CostLimit = newAgentProfile?.CostLimit,
                        VisibilityModeValue = AgentVisibilityMode.Private
                    };

                    // agent is replaced by the object CreateAgentAsync returns, and that object
                    // drives the permission check and the profile lookup that follow.
                    agent = await _agentRepository.CreateAgentAsync(newAgent);

                    // Preload skills are applied only on this creation path; an agent found by
                    // GetAgentAsync skips this call.
                    await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agent.Id, newAgentProfile);
                }

                // Check authorization
                string userName = _editService.GetUser().Name;
                // Uploads need CanManageAgent, as DeleteDocument does, while the read actions use
                // CanAccessAgent. A newly created agent is checked too, with its UserId set to
                // this same user.
                if (!await CanManageAgent(agent, userName))
                {
                    // A denial comes back as JSON with Success false and not as an HTTP 401, so
                    // the client must read the body to tell it from success.
                    return Json(new ErrorResponse 
                    { 
                        Success = false, 
                        Error = "Access denied" 
                    }, JsonRequestBehavior.AllowGet);
                }

                // The profile is loaded from the agent's stored ProfileId, not from the profileId
                // argument, so an existing agent's own profile governs upload settings. With no
                // profile, uploads are allowed and the size limit uses the default below.
                AgentProfile profile = (agent.ProfileId != null) ? AgentProfile.Load(agent.ProfileId.Value) : null;
                if (profile != null && !profile.EnableDocumentUpload)
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "Document upload to the agent's document store is not enabled on this agent profile"
                    }, JsonRequestBehavior.AllowGet);
                }

                // Get file from request
                var file = Request.Files.Count > 0 ? Request.Files[0] : null;
                // Only Request.Files[0] is taken, so any further files in the same request are
                // ignored; a request with no file parts stops here.
                if (file == null)
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "No file uploaded"
                    }, JsonRequestBehavior.AllowGet);
                }

                // Enforce a size limit server-side, honoring the profile setting when one
                // is configured. We stream through a bounded
                // MemoryStream rather than trusting the client-reported ContentLength, then
                // reject the upload if the actual number of bytes read exceeds the limit.
                int maxSizeMb = profile?.MaxDocumentSizeMB ?? 10; // default 10 MB
                // The cast to long comes before the multiplication, so a large MB setting cannot
                // overflow int arithmetic; for the 10 MB default this gives 10 * 1024 * 1024 =
                // 10,485,760 bytes.
                long maxSizeBytes = (long)maxSizeMb * 1024L * 1024L;

                // actualSize counts the bytes actually read and later becomes the stored FileSize
                // and the input to the empty check.
                long actualSize = 0;
                byte[] fileContent;
                // The using blocks dispose both the request stream and the memory stream, also on
                // the early return inside the loop.
                using (var stream = file.InputStream)
                using (var ms = new System.IO.MemoryStream())
                {
                    // 81,920 is 80 * 1024; the buffer size only caps how many bytes each ReadAsync
                    // returns and does not change the limit.
                    byte[] buffer = new byte[81920]; // 80KB buffer
                    int read;
                    // ReadAsync returns 0 at the end of the stream, which ends the loop.
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        actualSize += read;
                        // The check runs before the chunk is written, so ms never holds more than
                        // maxSizeBytes. With the 10 MB limit, a file of exactly 10,485,760 bytes
                        // passes because the test is strictly greater than, while 10,485,761 bytes
                        // is rejected on the read that crosses the limit.
                        if (actualSize > maxSizeBytes)
                        {
                            return Json(new ErrorResponse
                            {
                                Success = false,
                                Error = $"File size exceeds maximum allowed size of {maxSizeMb} MB"
                            }, JsonRequestBehavior.AllowGet);
                        }
                        ms.Write(buffer, 0, read);
                    }
                    // ToArray copies the buffered bytes into an array sized to the data; that
                    // array is both extracted and stored.
                    fileContent = ms.ToArray();
                }

                // An empty file part gets past the null check and through the loop, so zero length
                // is rejected here, before extraction or storage.
                if (actualSize == 0)
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "Uploaded file is empty"
                    }, JsonRequestBehavior.AllowGet);
                }

                // Extract text
                string extractedText = await _textExtractor.ExtractTextAsync(fileContent, file.ContentType, file.FileName);

                // Create document
                var document = new AgentDocument
                {
                    Id = Guid.NewGuid(),
                    AgentId = agentId,
                    FileName = file.FileName,
                    FileSize = actualSize,
                    ContentType = file.ContentType,
                    FileContent = fileContent,
                    ExtractedText = extractedText,
                    UploadedBy = userName,
                    UploadedDate = DateTime.UtcNow
                };

                // Storage happens only after extraction succeeds: an exception from
                // ExtractTextAsync goes to the catch block and no document is saved, though an
                // agent created above remains. The stored AgentId is the agentId argument.
                await _documentRepository.AddDocumentAsync(document);

                // The response echoes the stored metadata and extracted text but not FileContent;
                // the bytes are fetched separately through DownloadDocument.
                return JsonResult(new DocumentResponse
                {
                    Success = true,
                    Document = new DocumentDto
                    {
                        Id = document.Id,
                        AgentId = document.AgentId,
                        FileName = document.FileName,
                        FileSize = document.FileSize,
                        ContentType = document.ContentType,
                        ExtractedText = document.ExtractedText,
                        UploadedBy = document.UploadedBy,
                        UploadedDate = document.UploadedDate
                    }
                });
            }
            catch (Exception ex)
            {
                // The log entry names the agentId. The client gets the raw exception message,
                // whereas DownloadDocument and the later actions pass it through
                // SanitizeErrorMessage.
                _traceLog.Error<AgentController>($"Error uploading document for agent {agentId}", ex);
                return Json(new ErrorResponse
                {
                    Success = false,
                    Error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        // Get documents for agent  
        [HttpGet]
        public async Task<ActionResult> GetDocuments(Guid agentId)
        {
            try
            {
                if (!IsAuthorized()) return new HttpUnauthorizedResult();


                // Unlike UploadDocument, this read path calls no EnsureAiFeatureAccess and never
                // creates a missing agent; it answers Agent not found instead.
                var agent = await _agentRepository.GetAgentAsync(agentId, false, false);
                if (agent == null)
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "Agent not found"
                    }, JsonRequestBehavior.AllowGet);
                }

                // Check authorization
                string userName = _editService.GetUser().Name;
                // Listing only reads, so CanAccessAgent is enough here.
                if (!await CanAccessAgent(agent, userName))
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "Access denied"
                    }, JsonRequestBehavior.AllowGet);
                }

                var documents = await _documentRepository.GetDocumentsForAgentAsync(agentId);

                // Each DTO's FileSize falls back to the stored byte length when the stored
                // FileSize is zero or less, and to 0 when there is no content. For example, a
                // record with FileSize 0 and 2,048 content bytes reports 2048. Every document's
                // ExtractedText is included, so the response grows with the total extracted text.
                return JsonResult(new DocumentListResponse
                {
                    Success = true,
                    Documents = documents.Select(d => new DocumentDto
                    {
                        Id = d.Id,
                        AgentId = d.AgentId,
                        FileName = d.FileName,
                        FileSize = d.FileSize > 0 ? d.FileSize : (d.FileContent != null ? d.FileContent.Length : 0L),
                        ContentType = d.ContentType,
                        ExtractedText = d.ExtractedText,
                        UploadedBy = d.UploadedBy,
                        UploadedDate = d.UploadedDate
                    }).ToList()
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error listing documents for agent {agentId}", ex);
                return Json(new ErrorResponse
                {
                    Success = false,
                    Error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        // Delete a document  
        [HttpDelete]
        public async Task<ActionResult> DeleteDocument(Guid documentId)
        {
            try
            {
                if (!IsAuthorized()) return new HttpUnauthorizedResult();


                // The document is loaded first because only it records which agent owns it; the
                // permission check then runs against that agent.
                var document = await _documentRepository.GetDocumentByIdAsync(documentId);
                if (document == null)
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "Document not found"
                    }, JsonRequestBehavior.AllowGet);
                }

                // Check authorization
                var agent = await _agentRepository.GetAgentAsync(document.AgentId, false, false);
                string userName = _editService.GetUser().Name;
                // A document whose agent no longer exists is treated like a denial, so it cannot
                // be deleted through this action.
                if (agent == null || !await CanManageAgent(agent, userName))
                {
                    return Json(new ErrorResponse
                    {
                        Success = false,
                        Error = "Access denied"
                    }, JsonRequestBehavior.AllowGet);
                }

                await _documentRepository.DeleteDocumentAsync(documentId);

                // SuccessResponse carries only the success flag, with no echo of the deleted id.
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error deleting document {documentId}", ex);
                return Json(new ErrorResponse
                {
                    Success = false,
                    Error = ex.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Returns a stored document as a file. Unlike the JSON actions, it reports failures as
        /// HTTP status codes: 404 for a missing document, 401 for a denial, 500 for an exception.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> DownloadDocument(Guid documentId)
        {
            try
            {
                if (!IsAuthorized()) return new HttpUnauthorizedResult();


                var document = await _documentRepository.GetDocumentByIdAsync(documentId);
                if (document == null)
                {
                    return new HttpNotFoundResult("Document not found");
                }

                // Check authorization  
                var agent = await _agentRepository.GetAgentAsync(document.AgentId, false, false);
                string userName = _editService.GetUser().Name;
                // A missing owning agent and a denied user both produce 401, so the client cannot
                // tell the two apart. On success the stored ContentType is used, or
                // application/octet-stream when it is null, and passing FileName makes the
                // response a named attachment.
                if (agent == null || !await CanAccessAgent(agent, userName))
                {
                    return new HttpUnauthorizedResult();
                }

                // Return file  
                return File(document.FileContent, document.ContentType ?? "application/octet-stream", document.FileName);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error downloading document {documentId}", ex);
                // The exception message goes through SanitizeErrorMessage before it becomes the
                // status description.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Gets an AI-generated summary of a Sitecore page
        /// </summary>
        /// <param name="pageId">The Sitecore item ID</param>
        /// <param name="language">The language version to retrieve (default: "en")</param>
        /// <returns>JSON response containing page information and AI-generated summary</returns>
        [HttpGet]
        public async Task<ActionResult> GetPageSummary(Guid pageId, string language = "en")
        {
            try
            {
                // Only IsAuthorized guards this action; it involves no agent, so no per-agent
                // check applies.
                if (!IsAuthorized()) return new HttpUnauthorizedResult();
                
                // Get the Sitecore database (master)
                var database = Sitecore.Configuration.Factory.GetDatabase("master");
                
                // Get the language version
                var lang = Language.Parse(language ?? "en");
                
                // Retrieve the item
                var item = database.GetItem(new ID(pageId), lang);
                
                // The ?? fallback above covers an explicit null language. A missing item yields
                // 404 before any AI call is made.
                if (item == null)
                {
                    return new HttpNotFoundResult("Page not found");
                }
                
                // Extract page content
                string pageContent = ItemUtils.GetTextDescribtion(item, recursive: true);
                
                // Generate AI summary
                string pageSummary = await _textCompletionService.GeneratePageSummary(pageContent, agentName: item.Name);
                
                // The summary comes from the item's text, which ItemUtils.GetTextDescribtion
                // gathers with recursive set to true, and the item name is passed as agentName.
                // The response echoes the language argument as passed, so a null argument gives
                // null here even though the item was read in en.
                var response = new PageSummaryResponse
                {
                    PageId = pageId,
                    ItemName = item.Name,
                    DisplayName = item.DisplayName,
                    Path = item.Paths.FullPath,
                    TemplateName = item.TemplateName,
                    PageSummary = pageSummary,
                    Language = language
                };
                
                return JsonResult(response);
            }
            catch (Exception ex)
            {
                // The log entry names the pageId; the client sees only the sanitized message.
                _traceLog.Error<AgentController>($"Error generating page summary for {pageId}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }
        
        /// <summary>
        /// Gets an AI-generated text completion for the provided text
        /// </summary>
        /// <param name="textToComplete">The text to complete</param>
        /// <param name="contextInfo">Optional additional context</param>
        /// <returns>JSON response containing the generated text completion</returns>
        [HttpPost]
        public async Task<ActionResult> GetTextCompletion(string textToComplete, string contextInfo = null)
        {
            try
            {
                if (!IsAuthorized()) return new HttpUnauthorizedResult();
                // Null, empty or whitespace-only text is rejected with 400 before the completion
                // service is called; contextInfo may be null and is passed through unchanged.
                if (string.IsNullOrWhiteSpace(textToComplete))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "textToComplete parameter is required");
                }
                
                string completion = await _textCompletionService.GetTextCompletion(textToComplete, contextInfo);
                
                var response = new GetTextCompletionResponse
                {
                    Completion = completion
                };
                
                return JsonResult(response);
            }
            catch (Exception ex)
            {
                // The log entry includes the full input text, while the client gets only the
                // sanitized exception message.
                _traceLog.Error<AgentController>("Error generating text completion for " + textToComplete, ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }
        
        /// <summary>
        /// Response body of GetTextCompletion, holding the generated text returned by the
        /// completion service.
        /// </summary>
        public class GetTextCompletionResponse
        {
            public string Completion { get; set; }
        }

        /// <summary>
        /// Pairs a user's login name with a display name.
        /// </summary>
        public class QuotaUserOption
        {
            /// <summary>
            /// The JsonProperty attributes here and in the models below fix the camelCase names on
            /// the wire, independent of the C# property names.
            /// </summary>
            [JsonProperty("userName")]
            public string UserName { get; set; }

            [JsonProperty("displayName")]
            public string DisplayName { get; set; }
        }

        /// <summary>
        /// Carries an agent id and the title of a guidance step.
        /// </summary>
        public class GuidanceActionCompletedRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }   // e.g. "Step B: Create the content item"
        }

        // Request/Response Models  
        [PreserveNames]
        public class AgentBrowserClaimRequest
        {
            /// <summary>
            /// AgentId and SessionId are Guids, but TerminalInstanceId is a string, so no Guid
            /// format is enforced on it during binding.
            /// </summary>
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("sessionId")]
            public Guid SessionId { get; set; }

            /// <summary>
            /// TakeOver is a plain bool and binds as false when the JSON omits it.
            /// </summary>
            [JsonProperty("takeOver")]
            public bool TakeOver { get; set; }

            /// <summary>
            /// Per-browser-instance UUID generated by CopilotChatWindow.
            /// Distinguishes two browser tabs sharing the same user account.
            /// </summary>
            [JsonProperty("terminalInstanceId")]
            public string TerminalInstanceId { get; set; }
        }

        /// <summary>
        /// Reply to an AgentBrowserClaimRequest. ClaimedByCurrentSession and
        /// ClaimedByAnotherBrowser are separate flags, each false unless set, and nothing in this
        /// model ties them to each other or to Claim.
        /// </summary>
        [PreserveNames]
        public class AgentBrowserClaimResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("claim")]
            public AgentBrowserClaimInfo Claim { get; set; }

            [JsonProperty("claimedByCurrentSession")]
            public bool ClaimedByCurrentSession { get; set; }

            [JsonProperty("claimedByAnotherBrowser")]
            public bool ClaimedByAnotherBrowser { get; set; }
        }

        /// <summary>
        /// Groups an agent's allowances into two lists, one for Sitecore items and one for
        /// filesystem paths; each is null unless set.
        /// </summary>
        public class AgentOperationAllowancesResponse
        {
            [JsonProperty("sitecore")]
            public List<AgentSitecoreAllowanceDto> Sitecore { get; set; }

            [JsonProperty("filesystem")]
            public List<AgentFilesystemAllowanceDto> Filesystem { get; set; }
        }

        /// <summary>
        /// One Sitecore allowance. Ids, paths and the operation and scope types are plain strings,
        /// and GrantedAt is a non-nullable DateTime, so an unset value serializes as
        /// DateTime.MinValue.
        /// </summary>
        public class AgentSitecoreAllowanceDto
        {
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

        /// <summary>
        /// A filesystem allowance keyed by NormalizedPath instead of an item id; unlike the
        /// Sitecore form it has no scope type or item path.
        /// </summary>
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
        /// Model and Mode arrive as strings. ProfileId is a Guid?, so it can arrive as null or as
        /// Guid.Empty, and ProfileName travels beside it as a separate string.
        /// </summary>
        public class UpdateSettingsRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("model")]
            public string Model { get; set; }

            [JsonProperty("mode")]
            public string Mode { get; set; }

            /// <summary>
            /// Optional profile GUID to associate. Empty / null means "no profile".
            /// </summary>
            [JsonProperty("profileId")]
            public Guid? ProfileId { get; set; }

            [JsonProperty("profileName")]
            public string ProfileName { get; set; }
        }

        public class CloseAgentRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }
        }

        /// <summary>
        /// VisibilityMode is a string at this layer, while agents store an AgentVisibilityMode
        /// value, as UploadDocument sets.
        /// </summary>
        public class UpdateAgentVisibilityRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("visibilityMode")]
            public string VisibilityMode { get; set; }
        }

        /// <summary>
        /// MemberType and AccessLevel are free strings here; nothing in this model limits their
        /// values.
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
        /// Identifies the membership record by its own id alone, so no agent id is sent.
        /// </summary>
        public class RemoveAgentMemberRequest
        {
            [JsonProperty("memberId")]
            public Guid MemberId { get; set; }
        }

        /// <summary>
        /// Reason and Source are optional strings and are null when the JSON omits them.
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
        /// Targets one tool call by message id plus tool call id; ToolCallId is a string, unlike
        /// the Guid ids beside it.
        /// </summary>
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

        /// <summary>
        /// Same fields as ApproveToolCallRequest without AgentId, which the batch carries once in
        /// ApproveToolCallsRequest.
        /// </summary>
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
        /// ToolCalls is null, not empty, when the JSON omits the property.
        /// </summary>
        public class ApproveToolCallsRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("toolCalls")]
            public List<ApproveToolCallBatchItem> ToolCalls { get; set; }
        }

        /// <summary>
        /// Extends SuccessResponse with the ids of the approved tool calls, as strings in the same
        /// form as ToolCallId.
        /// </summary>
        public class ApproveToolCallsResponse : SuccessResponse
        {
            [JsonProperty("approvedToolCallIds")]
            public List<string> ApprovedToolCallIds { get; set; }
        }

        /// <summary>
        /// Has the same four fields as ApproveToolCallRequest, with the same types.
        /// </summary>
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
        /// Inherits every AgentContextData field and adds AgentId, so the context fields sit at the
        /// top level of the JSON body rather than under a context property as in
        /// PersistDraftAgentRequest.
        /// </summary>
        public class UpdateContextRequest : AgentContextData
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }
        }

        /// <summary>
        /// ProfileId is a non-nullable Guid here, so an omitted profile binds as Guid.Empty rather
        /// than null; UploadDocument also treats Guid.Empty as no profile.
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

            [JsonProperty("model")]
            public string Model { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("context")]
            public AgentContextData Context { get; set; }
        }

        /// <summary>
        /// Names one agent and one skill by Guid; both bind as Guid.Empty when omitted.
        /// </summary>
        public class UpdateAgentSkillRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            [JsonProperty("skillId")]
            public Guid SkillId { get; set; }
        }

        public class UpdateCostLimitRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }

            /// <summary>
            /// One of: "response" (set only for the next response), "reset" (cancel any pending
            /// change), "permanent" (set the standing default), "clear" (remove the standing
            /// default, falling back to the profile limit, then the global limit).
            /// </summary>
            [JsonProperty("action")]
            public string Action { get; set; }

            /// <summary>
            /// Amount is decimal?, so it is null when the JSON omits it, which the non-amount
            /// actions can use.
            /// </summary>
            [JsonProperty("amount")]
            public decimal? Amount { get; set; }
        }

        /// <summary>
        /// Model is a Guid? here, while other requests send model as a string. ProfileId is a
        /// non-nullable Guid, so an omitted value arrives as Guid.Empty, and Profile separately
        /// carries the profile name.
        /// </summary>
        public class AiPrompt
        {
            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("model")]
            public Guid? Model { get; set; }

            [JsonProperty("sessionId")]
            public Guid SessionId { get; set; }

            /// <summary>
            /// Optional profile GUID.
            /// </summary>
            [JsonProperty("profileId")]
            public Guid ProfileId { get; set; }

            [JsonProperty("mode")]
            public string Mode { get; set; }

            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }
            
            [JsonProperty("profile")]
            public string Profile { get; set; } // Profile name (e.g., "Default", "Coder")

            // Optional per-request sampling overrides
            [JsonProperty("deterministic")]
            public bool? Deterministic { get; set; }

            [JsonProperty("seed")]
            public int? Seed { get; set; }

            [JsonProperty("stream")]
            public bool? Stream { get; set; }

            [JsonProperty("context")]
            public AgentContextData Context { get; set; }

            /// <summary>
            /// Messages holds a list of ChatMessage next to the single Message string, and is null
            /// when omitted.
            /// </summary>
            [JsonProperty("messages")]
            public List<ChatMessage> Messages { get; set; }
        }

        /// <summary>
        /// Carries the instruction text and context for an image edit, keyed by agent and session.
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
        /// Carries no message text, only the agent, session and context.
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
        /// Names the agent to delete by its Guid alone.
        /// </summary>
        public class DeleteAgentRequest
        {
            [JsonProperty("agentId")]
            public Guid AgentId { get; set; }
        }
    }
}

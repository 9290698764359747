/*
 * Exposes the agent endpoints for approving or rejecting the tool calls an agent has asked to run,
 * closing and deleting agents, reading and changing an agent's visibility mode and member list,
 * and listing AI profiles. Most actions follow the same order: check IsAuthorized, load the agent
 * from _agentRepository, then check CanManageAgent for the current user before changing anything.
 * Failures inside the try block are logged and returned as HTTP 500 with a sanitized message. The
 * single approve and reject actions try _agentOrchestrator's in-memory record first and fall back
 * to the repository, retrying while neither finds the call. They then broadcast a status update on
 * the agent stream and resume the agent when the database changed or a parked flow needs resuming.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Models;
using Sitecore.Data;
using Sitecore.DependencyInjection;

namespace Ixrovik.Ai
{
    public partial class AgentController : BaseController
    {
        /// <summary>
        /// Approves one pending tool call for the current user. It returns 401 for an unauthorized
        /// caller or a user who cannot manage the agent, and 404 when the agent, the reference or
        /// the tool call cannot be found. Otherwise it returns a plain success response.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> ApproveToolCall([JsonModelBinder] ApproveToolCallRequest request)
        {
            try
            {
                // This check runs before any repository access, so an unauthorized caller gets 401
                // without an agent lookup.
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                Guid agentId = request.AgentId;
                Agent agentChat = await _agentRepository.GetAgentAsync(agentId, false, false);
                // A null agent gives 404 before the management check, so callers can tell a
                // missing agent from a forbidden one.
                if (agentChat == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                string userName = _editService.GetUser().Name;
                // Role names and the project access cache are passed as null here. CloseAgent is
                // the action in this file that supplies them.
                if (!await CanManageAgent(agentChat, userName, null, null))
                {
                    return new HttpUnauthorizedResult();
                }

                string toolCallId = request.ToolCallId;
                Guid messageId = request.MessageId;
                // If either half of the pair is missing, request.ToolCallId is treated as a
                // reference and resolved by the repository into the full pair. For example,
                // MessageId = Guid.Empty with ToolCallId "abc" resolves "abc" and replaces both
                // local values.
                if (messageId == Guid.Empty || string.IsNullOrEmpty(toolCallId))
                {
                    (string ToolCallId, Guid MessageId)? resolved = await _agentRepository.ResolveToolCallReferenceAsync(agentId, request.ToolCallId);
                    if (resolved == null)
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.NotFound, $"Tool call reference '{request.ToolCallId}' not found");
                    }

                    toolCallId = resolved.Value.ToolCallId;
                    messageId = resolved.Value.MessageId;
                    _traceLog.Info<AgentController>($"[APPROVAL] Resolved tool call reference '{request.ToolCallId}' to ToolCallId={toolCallId}, MessageId={messageId}");
                }

                // The tool call may not be registered yet, so retry for a short while.
                bool inMemoryApproved = false;
                bool databaseApproved = false;
                // The loop makes up to 30 attempts with a fixed 100 ms wait between them and none
                // after the last. A call that never appears therefore adds about 2.9 s of waiting,
                // plus the time of the calls, before the 404.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    // The in-memory approval is tried on every attempt. The database approval runs
                    // only when that fails and a message id is known, so with an empty message id
                    // only the in-memory path can succeed.
                    inMemoryApproved = _agentOrchestrator.ApproveInMemory(agentId, toolCallId, userName);
                    if (!inMemoryApproved && messageId != Guid.Empty)
                    {
                        _traceLog.Info<AgentController>($"[APPROVAL] Approving tool call in database: AgentId={agentId}, MessageId={messageId}, ToolCallId={toolCallId}");
                        databaseApproved = await _agentRepository.ApproveToolCallAsync(messageId, toolCallId, userName);
                    }

                    // Either path succeeding ends the loop. When the in-memory path wins,
                    // databaseApproved stays false, which later decides whether a resume is
                    // needed.
                    if (inMemoryApproved || databaseApproved)
                    {
                        break;
                    }

                    // There is no delay after the final attempt, so a call that is never found
                    // returns 404 straight away.
                    if (attempt < 29)
                    {
                        await Task.Delay(100);
                    }
                }

                if (!inMemoryApproved && !databaseApproved)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Tool call not found in memory or database");
                }

                AgentExecution existingExecution = _agentOrchestrator.GetAgentExecution(agentId);
                // Whether a parked approval flow should be resumed is decided from the stored
                // agent together with the orchestrator's current execution for it.
                bool shouldResumeParkedFlow = ShouldResumeParkedApprovalFlow(agentChat, existingExecution);
                // When a resume will follow but the approval so far exists only in memory, it is
                // also written to the database. This happens before ResumeAgentAsync is called, so
                // the stored message reflects the approval by then.
                if (shouldResumeParkedFlow && !databaseApproved && messageId != Guid.Empty)
                {
                    _traceLog.Info<AgentController>($"[APPROVAL] Synchronizing approved tool call to database before resume: AgentId={agentId}, MessageId={messageId}, ToolCallId={toolCallId}");
                    databaseApproved = await _agentRepository.ApproveToolCallAsync(messageId, toolCallId, userName);
                }

                // The "toolApprovalGranted" status goes out on the agent's stream whichever path
                // recorded the approval. It is awaited before any resume starts.
                await _agentOrchestrator.SendMessageToAgentStreamAsync(agentId, new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.StatusUpdate,
                    Data = new ToolApprovalStatusData
                    {
                        State = "toolApprovalGranted",
                        MessageId = messageId,
                        ToolCallId = toolCallId,
                        ApprovedBy = userName,
                        ApprovedAt = DateTime.UtcNow
                    }
                });

                // The agent is resumed when the database holds the approval or a parked flow must
                // restart. For example, inMemory = true, database = false and parked = false leads
                // to no resume and only a log line.
                if (databaseApproved || shouldResumeParkedFlow)
                {
                    _traceLog.Info<AgentController>($"[APPROVAL] Resuming agent {agentId} after approval. DatabaseApproved={databaseApproved}, ShouldResumeParkedFlow={shouldResumeParkedFlow}");
                    await _agentOrchestrator.ResumeAgentAsync(agentId);
                }
                else if (inMemoryApproved)
                {
                    _traceLog.Info<AgentController>($"[APPROVAL] In-memory approval processed successfully for {agentId} (streaming loop will pick it up)");
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error approving tool call: {ex.Message}", ex);
                // Only the sanitized exception message reaches the client; the full exception goes
                // to the trace log.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Approves several tool calls in one request. It uses only the repository, with no
        /// in-memory attempt, no retries and no reference resolution. It returns the ids that were
        /// actually approved.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> ApproveToolCalls([JsonModelBinder] ApproveToolCallsRequest request)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                Guid agentId = request.AgentId;
                // A null ToolCalls list becomes empty. After the agent and permission checks, that
                // ends in the early success return.
                List<ApproveToolCallBatchItem> requestedToolCalls = request.ToolCalls ?? new List<ApproveToolCallBatchItem>();
                Agent agentChat = await _agentRepository.GetAgentAsync(agentId, false, false);
                if (agentChat == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                string userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agentChat, userName, null, null))
                {
                    return new HttpUnauthorizedResult();
                }

                // Drops null items, items with an empty MessageId and items with a blank
                // ToolCallId. It then keeps the first item per ToolCallId using a case-sensitive
                // ordinal comparison. For example, ("a", m1), ("a", m2), ("A", m3) becomes ("a",
                // m1), ("A", m3).
                List<ApproveToolCallBatchItem> uniqueToolCalls = requestedToolCalls
                    .Where(item => item != null && item.MessageId != Guid.Empty && !string.IsNullOrWhiteSpace(item.ToolCallId))
                    .GroupBy(item => item.ToolCallId, StringComparer.Ordinal)
                    .Select(group => group.First())
                    .ToList();

                // When nothing valid remains, it returns a plain SuccessResponse without
                // ApprovedToolCallIds and without any resume.
                if (!uniqueToolCalls.Any())
                {
                    return JsonResult(new SuccessResponse { Success = true });
                }

                int approvedCount = 0;
                List<string> approvedToolCallIds = new List<string>();
                foreach (ApproveToolCallBatchItem item in uniqueToolCalls)
                {
                    // Items are approved one after another. An item the repository does not
                    // approve is skipped silently, gets no stream message and is left out of the
                    // returned ids.
                    bool approved = await _agentRepository.ApproveToolCallAsync(item.MessageId, item.ToolCallId, userName);
                    if (!approved)
                    {
                        continue;
                    }

                    approvedCount++;
                    approvedToolCallIds.Add(item.ToolCallId);
                    await _agentOrchestrator.SendMessageToAgentStreamAsync(agentId, new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.StatusUpdate,
                        Data = new ToolApprovalStatusData
                        {
                            State = "toolApprovalGranted",
                            MessageId = item.MessageId,
                            ToolCallId = item.ToolCallId,
                            ApprovedBy = userName,
                            ApprovedAt = DateTime.UtcNow
                        }
                    });
                }

                _traceLog.Info<AgentController>($"[APPROVAL] Bulk-approved {approvedCount}/{uniqueToolCalls.Count} tool calls for agent {agentId}");

                AgentExecution existingExecution = _agentOrchestrator.GetAgentExecution(agentId);
                bool shouldResumeParkedFlow = ShouldResumeParkedApprovalFlow(agentChat, existingExecution);
                // The agent is resumed at most once, after the whole batch, when anything was
                // approved or a parked flow is waiting.
                if (approvedCount > 0 || shouldResumeParkedFlow)
                {
                    _traceLog.Info<AgentController>($"[APPROVAL] Resuming agent {agentId} after bulk approval. ApprovedCount={approvedCount}, ShouldResumeParkedFlow={shouldResumeParkedFlow}");
                    await _agentOrchestrator.ResumeAgentAsync(agentId);
                }

                // The client can compare ApprovedToolCallIds with what it sent to see which calls
                // failed. Success is true even if none were approved.
                return JsonResult(new ApproveToolCallsResponse
                {
                    Success = true,
                    ApprovedToolCallIds = approvedToolCallIds
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error approving tool calls: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Rejects one pending tool call, following the same resolve, retry, sync, broadcast and
        /// resume steps as ApproveToolCall. It adds a rejection reason and uses a growing delay
        /// between attempts.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RejectToolCall([JsonModelBinder] RejectToolCallRequest request)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                Guid agentId = request.AgentId;
                Agent agentChat = await _agentRepository.GetAgentAsync(agentId, false, false);
                if (agentChat == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                string userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agentChat, userName, null, null))
                {
                    return new HttpUnauthorizedResult();
                }

                string toolCallId = request.ToolCallId;
                Guid messageId = request.MessageId;
                if (messageId == Guid.Empty || string.IsNullOrEmpty(toolCallId))
                {
                    (string ToolCallId, Guid MessageId)? resolved = await _agentRepository.ResolveToolCallReferenceAsync(agentId, request.ToolCallId);
                    if (resolved == null)
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.NotFound, $"Tool call reference '{request.ToolCallId}' not found");
                    }

                    toolCallId = resolved.Value.ToolCallId;
                    messageId = resolved.Value.MessageId;
                    _traceLog.Info<AgentController>($"[APPROVAL] Resolved tool call reference '{request.ToolCallId}' to ToolCallId={toolCallId}, MessageId={messageId}");
                }

                // The reason is "REJECTED" when the note is blank, otherwise "REJECTED: " followed
                // by the note exactly as sent.
                string reason = string.IsNullOrWhiteSpace(request.Note) ? "REJECTED" : "REJECTED: " + request.Note;

                // Retry with a growing delay, capped at 500 ms.
                int retryDelayMs = 50;
                bool inMemoryRejected = false;
                bool databaseRejected = false;
                // There are up to 10 attempts with 9 waits of 50, 100, 200, 400, 500, 500, 500,
                // 500 and 500 ms, which is 3250 ms in total before the 404.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    // Both the in-memory and the database rejection receive the reason and the
                    // user name.
                    inMemoryRejected = _agentOrchestrator.RejectInMemory(agentId, toolCallId, reason, userName);
                    if (!inMemoryRejected && messageId != Guid.Empty)
                    {
                        _traceLog.Info<AgentController>($"[APPROVAL] Rejecting tool call in database: AgentId={agentId}, MessageId={messageId}, ToolCallId={toolCallId}");
                        databaseRejected = await _agentRepository.RejectToolCallAsync(messageId, toolCallId, userName, reason);
                    }

                    if (inMemoryRejected || databaseRejected)
                    {
                        break;
                    }

                    if (attempt < 9)
                    {
                        await Task.Delay(retryDelayMs);
                        // The delay doubles after each wait, and Math.Min holds it at 500 from the
                        // fifth wait on (400 * 2 = 800 becomes 500).
                        retryDelayMs = Math.Min(retryDelayMs * 2, 500);
                    }
                }

                if (!inMemoryRejected && !databaseRejected)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Tool call not found in memory or database");
                }

                AgentExecution existingExecution = _agentOrchestrator.GetAgentExecution(agentId);
                bool shouldResumeParkedFlow = ShouldResumeParkedApprovalFlow(agentChat, existingExecution);
                // As in approval, a rejection held only in memory is written to the database
                // before a parked flow is resumed.
                if (shouldResumeParkedFlow && !databaseRejected && messageId != Guid.Empty)
                {
                    _traceLog.Info<AgentController>($"[APPROVAL] Synchronizing rejected tool call to database before resume: AgentId={agentId}, MessageId={messageId}, ToolCallId={toolCallId}");
                    databaseRejected = await _agentRepository.RejectToolCallAsync(messageId, toolCallId, userName, reason);
                }

                // The "toolApprovalRejected" status carries the user and the UTC time; it is sent
                // whichever path recorded the rejection.
                await _agentOrchestrator.SendMessageToAgentStreamAsync(agentId, new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.StatusUpdate,
                    Data = new ToolApprovalStatusData
                    {
                        State = "toolApprovalRejected",
                        MessageId = messageId,
                        ToolCallId = toolCallId,
                        RejectedBy = userName,
                        RejectedAt = DateTime.UtcNow
                    }
                });

                // Reaching this point means at least one path rejected the call. With neither a
                // database change nor a parked flow, only a log line is written.
                if (databaseRejected || shouldResumeParkedFlow)
                {
                    _traceLog.Info<AgentController>($"[APPROVAL] Resuming agent {agentId} after rejection. DatabaseRejected={databaseRejected}, ShouldResumeParkedFlow={shouldResumeParkedFlow}");
                    await _agentOrchestrator.ResumeAgentAsync(agentId);
                }
                else
                {
                    _traceLog.Info<AgentController>($"[APPROVAL] In-memory rejection processed successfully for {agentId} (waiting for streaming to finish)");
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error rejecting tool call: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Closes an agent for a user who can manage it. Unlike the other actions here, a failed
        /// permission check gives 403 rather than 401.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> CloseAgent([JsonModelBinder] CloseAgentRequest request)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                Guid agentId = request.AgentId;
                Agent agentChat = await _agentRepository.GetAgentAsync(agentId, false, false);
                if (agentChat == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                string userName = _editService.GetUser().Name;
                List<string> roleNames = GetCurrentUserRoleNames();
                // A fresh, empty cache is passed along with the user's role names. It lives only
                // for this request.
                Dictionary<Guid, string> projectAccessCache = new Dictionary<Guid, string>();
                bool canAccessAgent = await CanManageAgent(agentChat, userName, roleNames, projectAccessCache);
                if (!canAccessAgent)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Not authorized to close this agent");
                }

                // A false result from the orchestrator is returned as HTTP 200 with Success =
                // false, not as an error status.
                bool success = await _agentOrchestrator.CloseAgentAsync(agentId, "Closed by user", userName);
                if (success)
                {
                    _traceLog.Info<AgentController>($"Closed agent {agentId} for user {userName}");
                    return JsonResult(new SuccessMessageResponse { Success = true, Message = "Agent closed successfully" });
                }

                return JsonResult(new SuccessMessageResponse { Success = false, Message = "Agent could not be closed" });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error closing agent: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Deletes an agent after stopping it. The stop request names this action as its source and
        /// the current user as the requester.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> DeleteAgent([JsonModelBinder] DeleteAgentRequest request)
        {
            try
            {
                if (!IsAuthorized())
                {
                    return new HttpUnauthorizedResult();
                }

                Guid agentId = request.AgentId;
                Agent agentChat = await _agentRepository.GetAgentAsync(agentId, false, false);
                if (agentChat == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                string userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agentChat, userName, null, null))
                {
                    return new HttpUnauthorizedResult();
                }

                // The stop runs before the delete and is not undone if the delete then fails, so a
                // failed deletion still leaves the agent stopped.
                await _agentOrchestrator.StopAgentAsync(new StopAgentRequest
                {
                    AgentId = agentId,
                    Reason = "Agent being deleted",
                    Source = "AgentController.DeleteAgent",
                    RequestedBy = userName
                });

                bool deleted = await _agentRepository.DeleteAgentAsync(agentId);
                if (deleted)
                {
                    // Run subscriptions are cleaned up only after the repository reports the agent
                    // deleted.
                    await _agentOrchestrator.TryDeleteAgentRunSubscriptionsAsync(agentId);
                    _traceLog.Info<AgentController>($"Deleted agent {agentId} for user {userName}");
                    return JsonResult(new SuccessMessageResponse { Success = true, Message = "Agent deleted successfully" });
                }

                return JsonResult(new SuccessMessageResponse { Success = false, Message = "Agent could not be deleted" });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error deleting agent: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Returns the agent's member list as JSON to a user who can manage the agent. The
        /// IsAuthorized check sits outside the try block.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Members(Guid agentId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                Agent agent = await _agentRepository.GetAgentAsync(agentId, false, false);
                if (agent == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                string userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agent, userName, null, null))
                {
                    return new HttpUnauthorizedResult();
                }

                List<AgentVisibilityMember> members = await _agentRepository.GetAgentMembersAsync(agentId);
                return JsonResult(members);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error getting agent members for {agentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Changes an agent's visibility mode. The authorization, request shape and mode name are
        /// all checked before any repository call.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UpdateVisibility([JsonModelBinder] UpdateAgentVisibilityRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (request == null || request.AgentId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            // The mode name is parsed case-insensitively; an unparsable value gives 400 before the
            // agent is loaded.
            if (!Enum.TryParse(request.VisibilityMode, true, out AgentVisibilityMode visibilityMode))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid visibility mode");
            }

            try
            {
                Agent agent = await _agentRepository.GetAgentAsync(request.AgentId, false, false);
                if (agent == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                string userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agent, userName, null, null))
                {
                    return new HttpUnauthorizedResult();
                }

                bool updated = await _agentRepository.UpdateAgentVisibilityAsync(request.AgentId, visibilityMode);
                if (!updated)
                {
                    // A false result from the repository is reported as 500 with a fixed message
                    // rather than as not found.
                    return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to update visibility");
                }

                // The loaded agent is updated in place, so the JSON response shows the new mode
                // without reading the agent again.
                agent.VisibilityModeValue = visibilityMode;
                return JsonResult(agent);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error updating visibility for agent {request.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Adds a member to an agent's access list, or returns the existing entry when one already
        /// matches.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> AddMember([JsonModelBinder] AddAgentMemberRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (request == null || request.AgentId == Guid.Empty || string.IsNullOrWhiteSpace(request.MemberIdentifier))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            if (!Enum.TryParse(request.MemberType, true, out AgentMemberPrincipalType principalType))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid member type");
            }

            // A blank access level defaults to "FullAccess"; the member type and access level are
            // both parsed case-insensitively.
            string accessLevelValue = string.IsNullOrWhiteSpace(request.AccessLevel) ? "FullAccess" : request.AccessLevel;
            if (!Enum.TryParse(accessLevelValue, true, out AgentAccessLevel accessLevel))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid access level");
            }

            try
            {
                Agent agent = await _agentRepository.GetAgentAsync(request.AgentId, false, false);
                if (agent == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                string userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agent, userName, null, null))
                {
                    return new HttpUnauthorizedResult();
                }

                List<AgentVisibilityMember> existingMembers = await _agentRepository.GetAgentMembersAsync(request.AgentId);
                // Only the incoming identifier is trimmed. A match needs the same principal type
                // and a case-insensitive equal identifier, so " Editors " matches a stored
                // "editors".
                string normalizedIdentifier = request.MemberIdentifier.Trim();
                AgentVisibilityMember existing = existingMembers.FirstOrDefault(member =>
                    member.PrincipalType == principalType
                    && string.Equals(member.PrincipalIdentifier, normalizedIdentifier, StringComparison.InvariantCultureIgnoreCase));
                // An existing match is returned unchanged, even when the requested access level
                // differs, so repeating the request never creates duplicates.
                if (existing != null)
                {
                    return JsonResult(existing);
                }

                // The new member is stamped with the current user and the UTC time. The
                // repository's returned object is what goes back to the client.
                AgentVisibilityMember created = await _agentRepository.AddAgentMemberAsync(new AgentVisibilityMember
                {
                    AgentId = request.AgentId,
                    PrincipalType = principalType,
                    PrincipalIdentifier = normalizedIdentifier,
                    AccessLevel = accessLevel,
                    AddedBy = userName,
                    AddedAt = DateTime.UtcNow
                });
                return JsonResult(created);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error adding member to agent {request.AgentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Removes a member by its id. The member is loaded first so the permission check can run
        /// against the agent it belongs to.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RemoveMember([JsonModelBinder] RemoveAgentMemberRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (request == null || request.MemberId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid request");
            }

            try
            {
                AgentVisibilityMember member = await _agentRepository.GetAgentMemberAsync(request.MemberId);
                if (member == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Member not found");
                }

                Agent agent = await _agentRepository.GetAgentAsync(member.AgentId, false, false);
                if (agent == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Agent not found");
                }

                string userName = _editService.GetUser().Name;
                if (!await CanManageAgent(agent, userName, null, null))
                {
                    return new HttpUnauthorizedResult();
                }

                bool removed = await _agentRepository.RemoveAgentMemberAsync(request.MemberId);
                if (!removed)
                {
                    // A false result from the removal is also reported as 404 "Member not found".
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Member not found");
                }

                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentController>($"Error removing agent member {request.MemberId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Returns profile DTOs for the given context item. This synchronous action checks only
        /// IsAuthorized and loads no agent.
        /// </summary>
        [HttpPost]
        public ActionResult Profiles([JsonModelBinder] Ixrovik.Operations.ItemDescriptor contextItem)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // A null result from the provider is treated as no profiles.
            List<AgentProfile> profiles = (_agentProfileProvider.GetProfiles(contextItem) ?? Enumerable.Empty<AgentProfile>()).ToList();
            IxrovikSettings ixrovikSettings = ServiceLocator.ServiceProvider.GetRequiredService<IxrovikSettings>();
            // The skill catalog is read from the "master" database once and shared across all the
            // profiles.
            List<AgentSkillDefinition> skillCatalog = AgentSkillHelper.GetSkills(Database.GetDatabase("master"), false);

            // Each profile is mapped with the shared settings and catalog, and any profile for
            // which GetProfile returns null is left out.
            List<AiProfileDto> profileDtos = profiles
                .Select(profile => GetProfile(profile, ixrovikSettings, skillCatalog))
                .Where(profileDto => profileDto != null)
                .ToList();
            return JsonResult(profileDtos);
        }
    }
}

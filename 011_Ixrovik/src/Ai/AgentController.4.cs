/*
 * HTTP endpoints that read, stop, approve, reject, close, rename and delete agent runs, and that
 * grant item-subtree operation allowances. Each action checks IsAuthorized first and then loads
 * the agent record from _agentRepository. Reads use CanAccessAgent; every change uses
 * CanManageAgent, except that Cancel lets the owner of the in-memory run skip that check. Approval
 * and rejection write the decision to the in-memory orchestrator when they can and to the database
 * otherwise, then push a stream status update. They reopen and resume parked or closed agents when
 * the decision has to reach a new turn. Every action catches all exceptions and returns a 500
 * whose message goes through SanitizeErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using Ixrovik.Agents;
using Ixrovik.Models;

namespace Ixrovik.Ai
{
    public partial class AgentController : BaseController
    {
        /// <summary>
        /// Get the current status of an agent execution.
        /// Reads the agent from the database first, then the in-memory execution state.
        /// </summary>
        [HttpGet]
        [ActionName("getAgentStatus")]
        public async Task<ActionResult> Status(Guid agentId)
        {
            // A failure in the repository, the authorization check or the orchestrator is logged
            // with the agent id and returned as a 500, so callers never see a raw exception.
            try
            {
                // The session-level check comes before any database read, so an unauthenticated
                // caller learns nothing, not even whether the agent exists.
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                // Get from database first (source of truth)
                var agent = await _agentRepository.GetAgentAsync(agentId);

                // A missing record gives 404 before any ownership check runs, because ownership is
                // decided from fields of the loaded record.
                if (agent == null)
                {
                    return new HttpNotFoundResult("Agent not found");
                }

                // Check user authorization - are they owner or manager?
                var userName = _editService.GetUser().Name;
                // This uses the read-access check, not CanManageAgent, so users who may only view
                // an agent can still poll its status. The null arguments leave role data for the
                // helper to resolve.
                var hasAccess = await CanAccessAgent(agent, userName, null, null);

                // The denied read is logged with both the caller and the owning user id, then
                // answered with 401 rather than 403.
                if (!hasAccess)
                {
                    _traceLog.Error<AgentController>($"User {userName} is trying to read status for agent that belongs to {agent.UserId}");
                    return new HttpUnauthorizedResult();
                }

                // Then get status from in-memory orchestrator (now authorized)
                var execution = _agentOrchestrator.GetAgentExecution(agentId);
                
                // The authorization above is based on the database record, so an agent that exists
                // but has no live execution still returns 404 here. Clients have to treat that as
                // "not running", not "unknown agent".
                if (execution == null)
                {
                    // In-memory execution is not available.
                    // This is expected if the agent isn't currently executing
                    // (e.g., in WaitingForPrompt state).
                    return new HttpNotFoundResult("Agent execution not found");
                }

                // Convert to protocol enum BEFORE JSON serialization
                var response = new AgentExecutionStatusPayload
                {
                    ActiveModelName = execution.Context?.ActiveModelName,
                    ActiveModelItemId = execution.Context?.ActiveModelItemId,
                    ActiveReasoningModel = execution.Context?.ActiveReasoningModel,
                    AgentId = execution.AgentId,
                    Status = AgentStatusContract.ToClientStatus(execution.Status),
                    StartedAt = execution.StartedAt,
                    CompletedAt = execution.CompletedAt,
                    Error = execution.Error
                };

                // Context is null-conditional, so the three model fields serialize as null when
                // the execution has no context. AgentId, times and error come straight from the
                // execution.
                return JsonResult(response);
            }
            catch (Exception ex)
            {
                // The full exception goes to the trace log, while the response body carries only
                // the sanitized message.
                _traceLog.Error<AgentController>($"Error getting agent status {agentId}: {ex.Message}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Cancel an agent execution
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Cancel([JsonModelBinder] CancelAgentRequest request)
        {
            // The same catch-all applies here, including to a failure inside StopAgentAsync. Only
            // the prompt-hold step below has its own inner catch.
            try
            {
                // An unauthorized caller is turned away before the request body is read.
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                // The request is dereferenced without a null check, so a missing body lands in the
                // generic 500 handler.
                var agentId = request.AgentId;
                // The user name is the identity for the ownership test and is also recorded as
                // RequestedBy on the stop request.
                var userName = _editService.GetUser().Name;

                // Check if execution exists and if user is owner
                var execution = _agentOrchestrator.GetAgentExecution(agentId);
                // Ownership is taken from the live execution's context and compared
                // case-insensitively. For example, a context UserId of "Alice" matches the user
                // name "alice". With no execution, or no context, isOwner is false.
                var isOwner = execution?.Context != null &&
                    string.Equals(execution.Context.UserId, userName, StringComparison.OrdinalIgnoreCase);

                // If no in-memory execution or user doesn't own it, check for agent management permission
                if (!isOwner)
                {
                    // For non-owners, including every case with no live execution, the agent is
                    // loaded without messages, since only its permission data is needed.
                    var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false);
                    // A missing record gives 404 only on this path; an owner of a live execution
                    // never reaches this database lookup.
                    if (agent == null)
                        return new HttpNotFoundResult("Agent not found");

                    // A caller who is not the run's owner must hold manage rights on the stored
                    // agent, otherwise the result is 401.
                    var hasAccess = await CanManageAgent(agent, userName, null, null);
                    if (!hasAccess)
                        return new HttpUnauthorizedResult();
                }

                // Blank or whitespace Reason and Source fall back to fixed defaults, so the
                // orchestrator always gets a non-empty reason and origin.
                var stopRequest = new StopAgentRequest
                {
                    AgentId = agentId,
                    Reason = string.IsNullOrWhiteSpace(request.Reason) ? "Cancelled by user" : request.Reason,
                    Source = string.IsNullOrWhiteSpace(request.Source) ? "AgentController.Cancel" : request.Source,
                    RequestedBy = userName
                };

                // The result is null-checked below, so both a null result and Success false are
                // reported as "could not be cancelled".
                var success = await _agentOrchestrator.StopAgentAsync(stopRequest);

                // Queued prompts are held only after a successful stop. A failed stop leaves the
                // queue untouched.
                if (success?.Success == true)
                {
                    // Hold queued prompts — a user cancel means "stop working on this",
                    // not "skip the current turn and move to the next one".
                    try
                    {
                        // The return value is the number of prompts held. Zero is normal and is
                        // not logged.
                        var held = await _agentRepository.HoldPendingPromptsAsync(agentId);
                        // The Info log is written only when at least one prompt was actually held.
                        if (held > 0)
                        {
                            // The log includes both the held count and the agent id.
                            _traceLog.Info<AgentController>($"Held {held} queued prompt(s) for stopped agent {agentId}");
                        }
                    }
                    catch (Exception holdEx)
                    {
                        // A failure to hold prompts is only a warning. The agent has already
                        // stopped, so the cancel is still reported as successful.
                        _traceLog.Warn<AgentController>($"Failed to hold queued prompts for cancelled agent {agentId}: {holdEx.Message}");
                    }

                    // This is logged on the success path only, after the hold attempt, whether or
                    // not that attempt worked.
                    _traceLog.Info<AgentController>($"Cancelled agent {agentId} for user {userName}");
                    // This is returned with HTTP 200 whatever happened to the queued prompts.
                    return JsonResult(new SuccessMessageResponse { Success = true, Message = "Agent cancelled successfully" });
                }
                else
                {
                    // A stop that did not succeed is still answered with HTTP 200. Callers must
                    // read Success in the body.
                    return JsonResult(new SuccessMessageResponse { Success = false, Message = "Agent could not be cancelled (may already be completed)" });
                }
            }
            catch (Exception ex)
            {
                // The log line has no agent id because the request may not have been read when the
                // exception was thrown.
                _traceLog.Error<AgentController>($"Error cancelling agent: {ex.Message}", ex);
                // Only the sanitized exception message is sent back to the client.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Grants an agent permission to run one operation type on an item's subtree. The checks
        /// run in this order: required fields, scope, agent existence, manage rights, item id
        /// format, item existence, and store match.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> CreateOperationAllowance([JsonModelBinder] CreateOperationAllowanceRequest request)
        {
            // Repository, store and orchestrator failures all fall through to the generic 500
            // handler below.
            try
            {
                // The session is authorized before any field validation or database access
                // happens.
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                // A null body and an empty AgentId both give the same 400.
                if (request == null || request.AgentId == Guid.Empty)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "AgentId is required");
                // Whitespace-only values count as missing for ItemId, Store and OperationType.
                if (string.IsNullOrWhiteSpace(request.ItemId))
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "ItemId is required");
                // Store is required here because it is used below both to look up the item and to
                // cross-check the item's StoreId.
                if (string.IsNullOrWhiteSpace(request.Store))
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Store is required");
                // OperationType is stored as given. Only its presence is checked.
                if (string.IsNullOrWhiteSpace(request.OperationType))
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "OperationType is required");
                // ScopeType must equal "itemSubtree" case-insensitively, so "ITEMSUBTREE" is
                // accepted. A null or any other value is rejected.
                if (!string.Equals(request.ScopeType, "itemSubtree", StringComparison.OrdinalIgnoreCase))
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Only itemSubtree scope is supported");

                // The agent is loaded before the ItemId format is checked, so a malformed id from
                // an unauthorized caller gets 401 rather than 400.
                var agentChat = await _agentRepository.GetAgentAsync(request.AgentId);
                // A missing agent gives 404 before permissions are checked, because the check
                // needs the loaded record.
                if (agentChat == null)
                    return new HttpNotFoundResult("Agent not found");

                // The user name is also recorded on the allowance as the granting user.
                var userName = _editService.GetUser().Name;
                // Only managers of the agent can create allowances; anyone else gets 401.
                if (!await CanManageAgent(agentChat, userName, null, null))
                    return new HttpUnauthorizedResult();

                // ItemId arrives as a string and must parse as a GUID before the item lookup.
                if (!Guid.TryParse(request.ItemId, out var itemId))
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "ItemId must be a GUID");

                // The item is looked up in the requested store by its parsed id.
                var item = ContractAgentReads.ItemById(request.Store, itemId);
                // An id that parses but names no item in that store gives 404.
                if (item == null)
                    return new HttpNotFoundResult("Item not found");
                // The item's StoreId is compared ordinally, so case matters. For example, a
                // requested store "Master" does not match a StoreId of "master".
                if (!string.Equals(item.StoreId, request.Store, StringComparison.Ordinal))
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Item store does not match the requested store");

                // The allowance is keyed by the agent's database Id and the item's own StoreId and
                // Id, not by the raw request strings. It is tagged with the agent's ProjectId and
                // the source "user".
                await _operationAllowanceStore.RegisterSubtreeAllowanceAsync(
                    agentChat.Id,
                    item.StoreId,
                    item.Id,
                    agentChat.ProjectId,
                    request.OperationType,
                    userName,
                    "user");

                // The log records agent, item, operation and project, so the grant can be traced
                // later.
                _traceLog.Info<AgentController>($"Created operation allowance for agent {agentChat.Id}, item {itemId}, operation {request.OperationType}, project {agentChat.ProjectId}");
                // Success carries no details of the stored allowance.
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                // The log line has no agent id because validation may have failed before it was
                // read.
                _traceLog.Error<AgentController>($"Error creating operation allowance: {ex.Message}", ex);
                // Only the sanitized exception message goes back to the client.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Approves one tool call. It tries the live execution first, falls back to the stored
        /// message with retries, syncs the database when a parked flow needs resuming, notifies
        /// stream clients, and then resumes the agent if needed.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> ApproveToolCall([JsonModelBinder] ApproveToolCallRequest request)
        {
            // Any exception from the retry loop, the resolution step or the resume step ends up in
            // the generic 500 handler.
            try
            {
                // An unauthorized caller is turned away before the request or the agent is read.
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                // The request is used without a null check, so a missing body ends in the catch
                // block.
                var agentId = request.AgentId;
                // The agent record is loaded with default options, and its Status is read later to
                // decide whether to reopen it.
                var agentChat = await _agentRepository.GetAgentAsync(agentId);
                // A missing agent gives 404 before any approval is attempted.
                if (agentChat == null)
                    return new HttpNotFoundResult("Agent not found");

                // The same user name is recorded as the approver in memory, in the database and in
                // the stream update.
                var userName = _editService.GetUser().Name;
                // Approving requires manage rights; anyone else gets 401.
                if (!await CanManageAgent(agentChat, userName, null, null))
                    return new HttpUnauthorizedResult();

                // These locals start from the request and may be replaced by the resolved
                // reference below.
                var toolCallId = request.ToolCallId;
                // An empty MessageId, or an empty ToolCallId, sends the request through the
                // resolution branch below.
                var messageId = request.MessageId;

                // If we don't have the MessageId, try to resolve it from the provided reference
                if (messageId == Guid.Empty || string.IsNullOrEmpty(toolCallId))
                {
                    // The raw request ToolCallId is passed as a reference, and the result supplies
                    // both the real tool call id and its message id.
                    var resolved = await _agentRepository.ResolveToolCallReferenceAsync(agentId, request.ToolCallId);
                    // HasValue means the reference matched a stored tool call for this agent.
                    if (resolved.HasValue)
                    {
                        // The resolved id replaces the value from the request, so the approval
                        // calls below use the stored identifiers.
                        toolCallId = resolved.Value.ToolCallId;
                        // After resolution, messageId is set from the stored record, so the
                        // database fallback in the loop can run.
                        messageId = resolved.Value.MessageId;
                        // The log pairs the raw reference with the resolved identifiers.
                        _traceLog.Info<AgentController>($"[APPROVAL] Resolved tool call reference '{request.ToolCallId}' to ToolCallId={toolCallId}, MessageId={messageId}");
                    }
                    else
                    {
                        // An unresolved reference ends the request with 404 before any approval is
                        // attempted.
                        return new HttpStatusCodeResult(HttpStatusCode.NotFound, $"Tool call reference '{request.ToolCallId}' not found");
                    }
                }

                // Record the approval decision so any waiting loop picks it up.
                var inMemoryApproved = false;
                // The two flags record which store accepted the approval. Later branches use them
                // to decide the database sync and the resume.
                var databaseApproved = false;
                
                // There are up to 30 attempts, with 100 ms between them, about 2.9 s of waiting at
                // most. This gives the live execution or the stored message time to become
                // approvable.
                for (int i = 0; i < 30; i++)
                {
                    // The in-memory approval is tried on every attempt and takes priority over the
                    // database.
                    inMemoryApproved = _agentOrchestrator.ApproveInMemory(agentId, toolCallId, userName);

                    // The database is tried only when memory did not take the approval and a
                    // message id is known. With an empty messageId, only memory is retried.
                    if (!inMemoryApproved && messageId != Guid.Empty)
                    {
                        // Each database attempt is logged with the agent, message and tool call
                        // ids.
                        _traceLog.Info<AgentController>($"[APPROVAL] Approving tool call in database: AgentId={agentId}, MessageId={messageId}, ToolCallId={toolCallId}");
                        // The agent id passed here is the request's own value, the same as the
                        // agentId local.
                        var approvalOutcome = await _agentRepository.ApproveToolCallAsync(request.AgentId, messageId, toolCallId, userName);
                        // Only Updated counts as a database approval. Any other outcome leaves the
                        // flag false.
                        databaseApproved = approvalOutcome == ToolCallUpdateOutcome.Updated;
                        // AlreadyResolved ends the retries at once. Both flags stay false, so the
                        // request returns 404 below.
                        if (approvalOutcome == ToolCallUpdateOutcome.AlreadyResolved)
                        {
                            // Stops retrying without changing either flag.
                            break;
                        }
                    }
                    // As soon as either store accepts, the loop exits, and no delay follows a
                    // success.
                    if (inMemoryApproved || databaseApproved)
                    {
                        // Exits the retry loop after a successful approval.
                        break;
                    }
                    
                    // No delay follows the last attempt, so a complete failure returns without an
                    // extra 100 ms wait.
                    if (i < 29)
                    {
                        // The fixed 100 ms pause before the next attempt.
                        await Task.Delay(100);
                    }
                }
                
                // This is reached when every attempt failed, or when the database reported
                // AlreadyResolved.
                if (!inMemoryApproved && !databaseApproved)
                {
                    // The same 404 message is used for both failure causes.
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Tool call not found in memory or database");
                }

                // The current execution is read after the approval, so the parked-flow check sees
                // its state at that moment.
                var execution = _agentOrchestrator.GetAgentExecution(agentId);
                // ShouldResumeParkedApprovalFlow decides from the agent record and this execution,
                // which may be null.
                var shouldResumeParkedFlow = ShouldResumeParkedApprovalFlow(agentChat, execution);
                // If memory took the approval but the flow needs resuming, the decision is also
                // written to the database so the resumed turn can read it. This is skipped when no
                // message id is known.
                if (shouldResumeParkedFlow && !databaseApproved && messageId != Guid.Empty)
                {
                    // The sync step is logged separately from the loop's own database attempts.
                    _traceLog.Info<AgentController>($"[APPROVAL] Synchronizing approved tool call to database before resume: AgentId={agentId}, MessageId={messageId}, ToolCallId={toolCallId}");
                    // The outcome replaces databaseApproved, which also decides the resume branch
                    // below.
                    var approvalOutcome = await _agentRepository.ApproveToolCallAsync(request.AgentId, messageId, toolCallId, userName);
                    // A result other than Updated leaves databaseApproved false here. The resume
                    // below still runs because shouldResumeParkedFlow is true.
                    databaseApproved = approvalOutcome == ToolCallUpdateOutcome.Updated;
                }

                // Send explicit status update to connected clients (UI feedback)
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

                // For stopped agents that already parked on the previous approval turn,
                // explicitly resume so the next request can process the continuation.
                if (databaseApproved || shouldResumeParkedFlow)
                {
                    // If the agent was Closed, reopen it so the resume can proceed
                    if (agentChat.Status == AgentChatStatus.Closed)
                    {
                        // Reopening happens before the resume so that a closed agent can take the
                        // continuation.
                        _traceLog.Info<AgentController>($"[APPROVAL] Reopening closed agent {agentId} before resume after approval");
                        // The current user is passed as the one reopening the agent.
                        await _agentOrchestrator.ReopenClosedAgentAsync(agentId, userName);
                    }

                    // Both reasons for resuming are logged, to show why the resume ran.
                    _traceLog.Info<AgentController>($"[APPROVAL] Resuming agent {agentId} after approval. DatabaseApproved={databaseApproved}, ShouldResumeParkedFlow={shouldResumeParkedFlow}");
                    // Resuming is what carries the approved call forward when no live loop is
                    // waiting on it.
                    await _agentOrchestrator.ResumeAgentAsync(agentId);
                }
                else if (inMemoryApproved)
                {
                    // With only an in-memory approval and no parked flow, nothing is resumed,
                    // because the live execution goes on by itself.
                    _traceLog.Info<AgentController>($"[APPROVAL] In-memory approval processed successfully for {agentId} (streaming loop will pick it up)");
                }

                // Success is returned after the stream update and any resume. It does not report
                // which store took the approval.
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                // The log has no agent id because the exception can occur before the request is
                // read.
                _traceLog.Error<AgentController>($"Error approving tool call: {ex.Message}", ex);
                // Only the sanitized exception message goes back to the client.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Approves several tool calls in one request, against the database only. It resumes the
        /// agent only when at least one call was newly approved, and returns the ids that changed.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> ApproveToolCalls([JsonModelBinder] ApproveToolCallsRequest request)
        {
            // A failure partway through leaves the earlier approvals in place and returns 500.
            try
            {
                // An unauthorized caller is turned away before the request is read.
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                // The request is used without a null check, while a null ToolCalls list is treated
                // as empty.
                var agentId = request.AgentId;
                // A null list becomes an empty one, which leads to the early success return below.
                var requestedToolCalls = request.ToolCalls ?? new List<ApproveToolCallBatchItem>();

                // The agent must exist even when the list is empty, so an unknown agent gives 404
                // in every case.
                var agentChat = await _agentRepository.GetAgentAsync(agentId);
                // A missing agent gives 404 before permissions are checked.
                if (agentChat == null)
                    return new HttpNotFoundResult("Agent not found");

                // The user name is recorded as the approver on every call approved in this batch.
                var userName = _editService.GetUser().Name;
                // Manage rights are required, as with the single approval.
                if (!await CanManageAgent(agentChat, userName, null, null))
                    return new HttpUnauthorizedResult();

                // Entries that are null, have an empty MessageId or have a blank ToolCallId are
                // dropped. Duplicates are grouped by ordinal ToolCallId and only the first is
                // kept. For example, ["a", "a", "A"] leaves "a" and "A".
                var uniqueToolCalls = requestedToolCalls
                    .Where(item => item != null && item.MessageId != Guid.Empty && !string.IsNullOrWhiteSpace(item.ToolCallId))
                    .GroupBy(item => item.ToolCallId, StringComparer.Ordinal)
                    .Select(group => group.First())
                    .ToList();

                // With nothing valid to approve, success is returned without ApprovedToolCallIds
                // and without a resume.
                if (!uniqueToolCalls.Any())
                {
                    // This early return uses SuccessResponse, not ApproveToolCallsResponse.
                    return JsonResult(new SuccessResponse { Success = true });
                }

                // The count decides the resume below; the id list is sent back to the client.
                var approvedCount = 0;
                // Only calls whose outcome was Updated are collected here.
                var approvedToolCallIds = new List<string>();
                // Calls are approved one at a time, in request order. There are no in-memory
                // attempts and no retries.
                foreach (var item in uniqueToolCalls)
                {
                    // Calls that are already resolved or not found are skipped silently and left
                    // out of the response.
                    var outcome = await _agentRepository.ApproveToolCallAsync(request.AgentId, item.MessageId, item.ToolCallId, userName);
                    // Only a fresh approval counts and triggers a client notification.
                    if (outcome == ToolCallUpdateOutcome.Updated)
                    {
                        // This count decides whether the agent is resumed.
                        approvedCount++;
                        // The id list is returned so the client can tell which calls changed.
                        approvedToolCallIds.Add(item.ToolCallId);

                        // Send explicit status update to connected clients (UI feedback)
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
                }

                // The log compares approved calls with unique valid requests, for example "2/3"
                // when one call was already resolved.
                _traceLog.Info<AgentController>($"[APPROVAL] Bulk-approved {approvedCount}/{uniqueToolCalls.Count} tool calls for agent {agentId}");

                // The execution and parked-flow state are read after all approvals are done.
                var execution = _agentOrchestrator.GetAgentExecution(agentId);
                // In this method, the parked-flow result only changes which log line is written.
                // It never triggers a resume by itself.
                var shouldResumeParkedFlow = ShouldResumeParkedApprovalFlow(agentChat, execution);
                // The agent is resumed only when at least one call was newly approved.
                if (approvedCount > 0)
                {
                    // A closed agent is reopened before resuming, as in the single approval.
                    if (agentChat.Status == AgentChatStatus.Closed)
                    {
                        // The reopen step is logged separately from the resume.
                        _traceLog.Info<AgentController>($"[APPROVAL] Reopening closed agent {agentId} before resume after bulk approval");
                        // The current user is passed as the one reopening the agent.
                        await _agentOrchestrator.ReopenClosedAgentAsync(agentId, userName);
                    }

                    // The log records the approved count next to the parked-flow flag.
                    _traceLog.Info<AgentController>($"[APPROVAL] Resuming agent {agentId} after bulk approval. ApprovedCount={approvedCount}, ShouldResumeParkedFlow={shouldResumeParkedFlow}");
                    // One resume covers the whole batch.
                    await _agentOrchestrator.ResumeAgentAsync(agentId);
                }
                else if (shouldResumeParkedFlow)
                {
                    // With zero new approvals on a parked flow, the resume is skipped, so calls
                    // approved earlier are not run again.
                    _traceLog.Info<AgentController>($"[APPROVAL] Bulk approval for agent {agentId} did not approve any new tool calls; skipping resume to avoid re-executing previously approved calls");
                }

                // The list may be empty when every call was already resolved. Success is still
                // true.
                return JsonResult(new ApproveToolCallsResponse { Success = true, ApprovedToolCallIds = approvedToolCallIds });
            }
            catch (Exception ex)
            {
                // The log has no agent id because the exception can occur before the request is
                // read.
                _traceLog.Error<AgentController>($"Error approving tool calls: {ex.Message}", ex);
                // Only the sanitized exception message goes back to the client.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Rejects one tool call. It mirrors ApproveToolCall but retries fewer times with backoff,
        /// records a reason, and logs a different message when no resume happens.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RejectToolCall([JsonModelBinder] RejectToolCallRequest request)
        {
            // Any exception from the retry loop, the resolution step or the resume step ends up in
            // the generic 500 handler.
            try
            {
                // An unauthorized caller is turned away before the request or the agent is read.
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                // The request is used without a null check, so a missing body ends in the catch
                // block.
                var agentId = request.AgentId;
                // The agent record is loaded with default options, and its Status is read later to
                // decide whether to reopen it.
                var agentChat = await _agentRepository.GetAgentAsync(agentId);
                // A missing agent gives 404 before any rejection is attempted.
                if (agentChat == null)
                    return new HttpNotFoundResult("Agent not found");

                // The same user name is recorded as the rejecter in memory, in the database and in
                // the stream update.
                var userName = _editService.GetUser().Name;
                // Rejecting requires manage rights; anyone else gets 401.
                if (!await CanManageAgent(agentChat, userName, null, null))
                    return new HttpUnauthorizedResult();

                // These locals start from the request and may be replaced by the resolved
                // reference below.
                var toolCallId = request.ToolCallId;
                // An empty MessageId, or an empty ToolCallId, sends the request through the
                // resolution branch below.
                var messageId = request.MessageId;

                // If we don't have the MessageId, try to resolve it from the provided reference
                if (messageId == Guid.Empty || string.IsNullOrEmpty(toolCallId))
                {
                    // The raw request ToolCallId is passed as a reference, and the result supplies
                    // both the real tool call id and its message id.
                    var resolved = await _agentRepository.ResolveToolCallReferenceAsync(agentId, request.ToolCallId);
                    // HasValue means the reference matched a stored tool call for this agent.
                    if (resolved.HasValue)
                    {
                        // The resolved id replaces the value from the request, so the rejection
                        // calls below use the stored identifiers.
                        toolCallId = resolved.Value.ToolCallId;
                        // After resolution, messageId is set from the stored record, so the
                        // database fallback in the loop can run.
                        messageId = resolved.Value.MessageId;
                        // The log pairs the raw reference with the resolved identifiers.
                        _traceLog.Info<AgentController>($"[APPROVAL] Resolved tool call reference '{request.ToolCallId}' to ToolCallId={toolCallId}, MessageId={messageId}");
                    }
                    else
                    {
                        // An unresolved reference ends the request with 404 before any rejection
                        // is attempted.
                        return new HttpStatusCodeResult(HttpStatusCode.NotFound, $"Tool call reference '{request.ToolCallId}' not found");
                    }
                }

                // A blank note gives "REJECTED"; a note of "wrong path" gives "REJECTED: wrong
                // path". The same reason goes to memory and to the database.
                var reason = string.IsNullOrWhiteSpace(request.Note) ? "REJECTED" : $"REJECTED: {request.Note}";

                // The first wait is 50 ms, and each later wait doubles, capped at
                // ToolCallDiagnosticsLimit.
                var retryDelayMs = 50;
                // The two flags record which store accepted the rejection. Later branches use them
                // to decide the database sync and the resume.
                var inMemoryRejected = false;
                var databaseRejected = false;
                
                // There are up to 10 attempts. As in the approval loop, memory is tried first and
                // then the database when a message id is known.
                for (int i = 0; i < 10; i++)
                {
                    // The in-memory rejection is tried on every attempt and takes priority over
                    // the database.
                    inMemoryRejected = _agentOrchestrator.RejectInMemory(agentId, toolCallId, reason, userName);
                    
                    // With an empty messageId, only the in-memory rejection is retried.
                    if (!inMemoryRejected && messageId != Guid.Empty)
                    {
                        // Each database attempt is logged with the agent, message and tool call
                        // ids.
                        _traceLog.Info<AgentController>($"[APPROVAL] Rejecting tool call in database: AgentId={agentId}, MessageId={messageId}, ToolCallId={toolCallId}");
                        // The reason string is stored with the rejection in the database.
                        var rejectionOutcome = await _agentRepository.RejectToolCallAsync(request.AgentId, messageId, toolCallId, userName, reason);
                        // Only Updated counts as a database rejection. Any other outcome leaves
                        // the flag false.
                        databaseRejected = rejectionOutcome == ToolCallUpdateOutcome.Updated;
                        // AlreadyResolved ends the retries at once. Both flags stay false, so the
                        // request returns 404 below.
                        if (rejectionOutcome == ToolCallUpdateOutcome.AlreadyResolved)
                        {
                            // Stops retrying without changing either flag.
                            break;
                        }
                    }
                    // As soon as either store accepts, the loop exits, and no delay follows a
                    // success.
                    if (inMemoryRejected || databaseRejected)
                    {
                        // Exits the retry loop after a successful rejection.
                        break;
                    }
                    
                    // There are nine waits in all, none after the tenth attempt.
                    if (i < 9)
                    {
                        // The wait grows over the attempts: 50, 100, 200 ms and so on, up to the
                        // cap.
                        await Task.Delay(retryDelayMs);
                        // Doubling before the cap applies keeps each next wait no longer than
                        // ToolCallDiagnosticsLimit.
                        retryDelayMs = Math.Min(retryDelayMs * 2, ToolCallDiagnosticsLimit);
                    }
                }
                
                // This is reached when every attempt failed, or when the database reported
                // AlreadyResolved.
                if (!inMemoryRejected && !databaseRejected)
                {
                    // The same 404 message is used for both failure causes.
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Tool call not found in memory or database");
                }

                // The current execution is read after the rejection, so the parked-flow check sees
                // its state at that moment.
                var execution = _agentOrchestrator.GetAgentExecution(agentId);
                // ShouldResumeParkedApprovalFlow decides from the agent record and this execution,
                // which may be null.
                var shouldResumeParkedFlow = ShouldResumeParkedApprovalFlow(agentChat, execution);
                // If memory took the rejection but the flow needs resuming, the rejection and its
                // reason are also written to the database before the resume.
                if (shouldResumeParkedFlow && !databaseRejected && messageId != Guid.Empty)
                {
                    // The sync step is logged separately from the loop's own database attempts.
                    _traceLog.Info<AgentController>($"[APPROVAL] Synchronizing rejected tool call to database before resume: AgentId={agentId}, MessageId={messageId}, ToolCallId={toolCallId}");
                    // The outcome replaces databaseRejected, which also decides the resume branch
                    // below.
                    var rejectionOutcome = await _agentRepository.RejectToolCallAsync(request.AgentId, messageId, toolCallId, userName, reason);
                    // A result other than Updated leaves databaseRejected false here. The resume
                    // still runs because shouldResumeParkedFlow is true.
                    databaseRejected = rejectionOutcome == ToolCallUpdateOutcome.Updated;
                }

                // Send explicit status update to connected clients (UI feedback)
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

                // This uses the same resume rule as approval: a database rejection or a parked
                // flow leads to a resume.
                if (databaseRejected || shouldResumeParkedFlow)
                {
                    // A closed agent is reopened before the resume so the rejected turn can
                    // continue.
                    if (agentChat.Status == AgentChatStatus.Closed)
                    {
                        // The reopen step is logged separately from the resume.
                        _traceLog.Info<AgentController>($"[APPROVAL] Reopening closed agent {agentId} before resume after rejection");
                        // The current user is passed as the one reopening the agent.
                        await _agentOrchestrator.ReopenClosedAgentAsync(agentId, userName);
                    }

                    // Both reasons for resuming are logged, to show why the resume ran.
                    _traceLog.Info<AgentController>($"[APPROVAL] Resuming agent {agentId} after rejection. DatabaseRejected={databaseRejected}, ShouldResumeParkedFlow={shouldResumeParkedFlow}");
                    // Resuming lets the agent go on after the rejected call when no live loop is
                    // waiting on it.
                    await _agentOrchestrator.ResumeAgentAsync(agentId);
                }
                else
                {
                    // Unlike approval, this else has no in-memory condition. It runs whenever no
                    // resume happened, which after the checks above means only memory took the
                    // rejection.
                    _traceLog.Info<AgentController>($"[APPROVAL] In-memory rejection processed successfully for {agentId} (waiting for streaming to finish)");
                }

                // Success does not report which store took the rejection.
                return JsonResult(new SuccessResponse { Success = true });
            }
            catch (Exception ex)
            {
                // The log has no agent id because the exception can occur before the request is
                // read.
                _traceLog.Error<AgentController>($"Error rejecting tool call: {ex.Message}", ex);
                // Only the sanitized exception message goes back to the client.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Close an agent. Requires Agent:Manage.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> CloseAgent([JsonModelBinder] CloseAgentRequest request)
        {
            // Any orchestrator or repository failure during closing returns 500.
            try
            {
                // An unauthorized caller is turned away before the request is read.
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                // The request is used without a null check, so a missing body ends in the catch
                // block.
                var agentId = request.AgentId;

                // The agent must exist in the database before it can be closed.
                var agent = await _agentRepository.GetAgentAsync(agentId);
                // A missing agent gives 404 before permissions are checked.
                if (agent == null)
                    return new HttpNotFoundResult("Agent not found");

                // The user name is passed to the orchestrator as the one closing the agent.
                var userName = _editService.GetUser().Name;
                // Unlike the other actions, this one passes the caller's role names into the
                // manage check instead of null.
                var roleNames = GetCurrentUserRoleNames();
                // An empty dictionary is passed for the helper to use.
                var roleIdByName = new Dictionary<Guid, string>();

                // A denied close returns 403 with a message, where most other actions here return
                // 401.
                if (!await CanManageAgent(agent, userName, roleNames, roleIdByName))
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Not authorized to close this agent");

                // The orchestrator closes the agent with a fixed reason and the acting user.
                var success = await _agentOrchestrator.CloseAgentAsync(agentId, "Closed by user", userName);

                // The boolean result only decides the message. Both outcomes are returned with
                // HTTP 200.
                if (success)
                {
                    // Logged on the success path only.
                    _traceLog.Info<AgentController>($"Closed agent {agentId} for user {userName}");
                    // A successful close is reported with a success message in the body.
                    return JsonResult(new SuccessMessageResponse { Success = true, Message = "Agent closed successfully" });
                }
                else
                {
                    // A close that did not happen is still HTTP 200 with Success false.
                    return JsonResult(new SuccessMessageResponse { Success = false, Message = "Agent could not be closed" });
                }
            }
            catch (Exception ex)
            {
                // The log has no agent id because the exception can occur before the request is
                // read.
                _traceLog.Error<AgentController>($"Error closing agent: {ex.Message}", ex);
                // Only the sanitized exception message goes back to the client.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Rename an agent. Requires Agent:Manage.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RenameAgent([JsonModelBinder] RenameAgentRequest request)
        {
            // Any failure during the update or the notification returns 500.
            try
            {
                // An unauthorized caller is turned away before the name is validated.
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                // The name is trimmed before it is validated and stored, so surrounding whitespace
                // is never saved.
                var newName = request.Name?.Trim();
                // A null name, or one that is only whitespace, gives 400.
                if (string.IsNullOrEmpty(newName))
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Name must not be empty");

                // The 200-character limit applies after trimming. For example, 195 characters
                // padded with 10 spaces passes.
                if (newName.Length > 200)
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Name must be 200 characters or fewer");

                // The agent id is read only after the name has been validated.
                var agentId = request.AgentId;

                // The agent is loaded after name validation, so a bad name gets 400 even for an
                // unknown agent.
                var agent = await _agentRepository.GetAgentAsync(agentId);
                // A missing agent gives 404 before permissions are checked.
                if (agent == null)
                    return new HttpNotFoundResult("Agent not found");

                // The user name is used only for the permission check here.
                var userName = _editService.GetUser().Name;
                // Role names are passed to the manage check, as in CloseAgent.
                var roleNames = GetCurrentUserRoleNames();
                // An empty dictionary is passed for the helper to use.
                var roleIdByName = new Dictionary<Guid, string>();

                // A denied rename returns 403, matching CloseAgent.
                if (!await CanManageAgent(agent, userName, roleNames, roleIdByName))
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Not authorized to rename this agent");

                // A false result means the stored name did not change.
                var updated = await _agentRepository.UpdateAgentNameAsync(agentId, newName);

                // A rename that did not happen is a 500 here, not Success false in the body.
                if (!updated)
                    return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Agent could not be renamed");

                // Notify clients that the agent name changed
                Websockets.SendMessageToUserOrAgentSubscribers(agentId, agent.UserId,
                    "agent:info:updated",
                    new AgentInfoUpdatedPayload
                    {
                        AgentId = agentId,
                        AgentName = newName,
                        AgentDescription = null
                    });

                // Clients are notified before this success response is returned.
                return JsonResult(new SuccessMessageResponse { Success = true, Message = "Agent renamed successfully" });
            }
            catch (Exception ex)
            {
                // The log has no agent id because the exception can occur before the request is
                // read.
                _traceLog.Error<AgentController>($"Error renaming agent: {ex.Message}", ex);
                // Only the sanitized exception message goes back to the client.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Delete an agent completely.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> DeleteAgent([JsonModelBinder] DeleteAgentRequest request)
        {
            // A failure in the stop, the delete or the subscription cleanup returns 500.
            try
            {
                // An unauthorized caller is turned away before the request is read.
                if (!IsAuthorized())
                    return new HttpUnauthorizedResult();

                // The request is used without a null check, so a missing body ends in the catch
                // block.
                var agentId = request.AgentId;

                // Check authorization
                var agent = await _agentRepository.GetAgentAsync(agentId);
                // A missing agent gives 404 before permissions are checked.
                if (agent == null)
                    return new HttpNotFoundResult("Agent not found");

                // The user name is sent as RequestedBy on the stop request and appears in the
                // deletion log.
                var userName = _editService.GetUser().Name;
                // Deleting requires manage rights; anyone else gets 401.
                if (!await CanManageAgent(agent, userName, null, null))
                    return new HttpUnauthorizedResult();

                // Stop agent execution if running
                await _agentOrchestrator.StopAgentAsync(new StopAgentRequest
                {
                    AgentId = agentId,
                    Reason = "Agent being deleted",
                    Source = "AgentController.DeleteAgent",
                    RequestedBy = userName
                });

                // Delete from database
                var success = await _agentRepository.DeleteAgentAsync(agentId);

                // The stop result is ignored, so deletion goes ahead whether or not a run was
                // actually stopped.
                if (success)
                {
                    // Run subscriptions are cleaned up only after the database delete succeeds, so
                    // a failed delete leaves them in place.
                    await _agentOrchestrator.TryDeleteAgentRunSubscriptionsAsync(agentId);
                    // Logged on the success path only.
                    _traceLog.Info<AgentController>($"Deleted agent {agentId} for user {userName}");
                    // A successful delete is reported with a success message in the body.
                    return JsonResult(new SuccessMessageResponse { Success = true, Message = "Agent deleted successfully" });
                }
                else
                {
                    // A failed delete is HTTP 200 with Success false. The run has already been
                    // stopped at this point.
                    return JsonResult(new SuccessMessageResponse { Success = false, Message = "Agent could not be deleted" });
                }
            }
            catch (Exception ex)
            {
                // The log has no agent id because the exception can occur before the request is
                // read.
                _traceLog.Error<AgentController>($"Error deleting agent: {ex.Message}", ex);
                // Only the sanitized exception message goes back to the client.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }
    }
}

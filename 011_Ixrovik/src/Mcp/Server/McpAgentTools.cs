/*
 * Exposes four agent tools to an MCP client. Their schemas are advertised only to principals with
 * the ixrovik:agents scope, calls are routed by tool name, and each call runs against the agent
 * repository, execution service and orchestrator. agent-start validates the prompt, profile,
 * quota, mode, cost limit and items, writes an McpExecutionPolicy into the agent context, creates
 * a private agent and runs it; later calls find the run again through the policy read back from
 * the agent, which must name the caller's grant. Start, send and approval steps hold a per-grant
 * lock and re-read the grant before changing anything. Status polls are rate-limited per grant and
 * can turn pending tool calls into a signed approval request whose answers arrive on a retried
 * status call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Ai.Functions;
using Ixrovik.Content;
using Ixrovik.Mcp.OAuth;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Security;

namespace Ixrovik.Mcp.Server
{
    /// <summary>
    /// The agent tools of the MCP endpoint: start an agent with the profile's permissions, observe
    /// it, answer its approval requests, send it messages and cancel it.
    /// </summary>
    /// <remarks>
    /// An external client gets no new power. The agent runs with the connected user's roles, its
    /// effective profile permissions and its own visibility rules.
    /// Changing content is only possible when the connection grants ixrovik:write and the editor
    /// user still has full access to the agent.
    /// </remarks>
    public class McpAgentTools
    {
        public const string StartTool = "agent-start";

        public const string StatusTool = "agent-status";

        public const string SendTool = "agent-send-message";

        public const string CancelTool = "agent-cancel";

        /// <summary>
        /// Drives IsAgentTool; the four names are the whole routing table that CallAsync switches
        /// on.
        /// </summary>
        public static readonly IReadOnlyList<string> Names = new[]
        {
            StartTool, StatusTool, SendTool, CancelTool
        };

        /// <summary>
        /// How long StartAsync, SendAsync and ApplyApprovalsAsync wait for the per-grant lock
        /// before telling the client another call of the connection is still running.
        /// </summary>
        private static readonly TimeSpan GrantLockTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Static, so one limiter is shared by every instance of this class; StatusAsync keys it by
        /// grant, so all sessions of one grant share one poll budget.
        /// </summary>
        private static readonly BoundedRateLimiter PollLimiter = new BoundedRateLimiter(20000, null);

        private readonly IAgentRepository _agentRepository;

        private readonly IAgentExecutionService _execution;

        private readonly AgentOrchestrator _orchestrator;

        private readonly IAgentProfileProvider _profileProvider;

        private readonly IAgentVisibilityService _visibility;

        private readonly IxrovikSettings _ixrovikSettings;

        private readonly QuotaService _quotaService;

        /// <summary>
        /// Used for the per-grant lock, for re-reading the grant record and for consuming approval
        /// nonces once.
        /// </summary>
        private readonly OAuthStore _store;

        /// <summary>
        /// Supplies the open agents of a grant when it is revoked, and the last assistant message
        /// for status payloads.
        /// </summary>
        private readonly McpAgentStatusStore _statusStore;

        private readonly ITraceLog _traceLog;

        public McpAgentTools(IAgentRepository agentRepository, IAgentExecutionService execution,
            AgentOrchestrator orchestrator, IAgentProfileProvider profileProvider,
            IAgentVisibilityService visibility, IxrovikSettings ixrovikSettings, QuotaService quotaService,
            OAuthStore store, McpAgentStatusStore statusStore, ITraceLog traceLog)
        {
            _agentRepository = agentRepository;
            _execution = execution;
            _orchestrator = orchestrator;
            _profileProvider = profileProvider;
            _visibility = visibility;
            _ixrovikSettings = ixrovikSettings;
            _quotaService = quotaService;
            _store = store;
            _statusStore = statusStore;
            _traceLog = traceLog;
        }

        /// <summary>
        /// Ordinal comparison, so "Agent-Start" is not an agent tool and falls through to whatever
        /// other routing the caller has.
        /// </summary>
        public static bool IsAgentTool(string name) => Names.Contains(name, StringComparer.Ordinal);

        /// <summary>
        /// Lazy iterator: the scope check runs when the caller enumerates, and a principal without
        /// ixrovik:agents gets an empty sequence, so the tools never appear in its list.
        /// </summary>
        public IEnumerable<JObject> Definitions(McpPrincipal principal)
        {
            if (!principal.HasScope("ixrovik:agents"))
            {
                yield break;
            }

            // One schema fragment for agentId, placed into the status, send and cancel schemas.
            var agentId = new JObject { ["type"] = "string", ["description"] = "The agent id returned by agent-start." };

            // Marked readOnly false, so Tool sets destructiveHint true; mode, costLimit, profileId
            // and items are optional and only prompt is required.
            yield return Tool(StartTool, "Start agent",
                "Starts a Ixrovik agent run with your permissions and returns its id. Poll agent-status for the " +
                "result; changes may need your approval there. Runs are private to you, cannot start other agents, " +
                "and stop at the cost limit.",
                new JObject
                {
                    ["prompt"] = new JObject { ["type"] = "string", ["description"] = "What the agent should do." },
                    ["profileId"] = new JObject { ["type"] = "string", ["description"] = "Optional agent profile id (as in the Ixrovik agent picker). Defaults to the default profile." },
                    ["mode"] = new JObject { ["type"] = "string", ["enum"] = new JArray("autonomous", "supervised", "read-only"), ["description"] = "autonomous (default), supervised (ask before changes) or read-only. The connection may narrow it." },
                    ["costLimit"] = new JObject { ["type"] = "number", ["description"] = "Optional cost limit in USD, capped by the server." },
                    ["items"] = new JObject
                    {
                        ["type"] = "array",
                        ["description"] = "Optional items the agent should work on, each an exact coordinate: store id, item id, language and version (0 = latest).",
                        ["items"] = new JObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JObject
                            {
                                ["store"] = new JObject { ["type"] = "string" },
                                ["id"] = new JObject { ["type"] = "string" },
                                ["language"] = new JObject { ["type"] = "string" },
                                ["version"] = new JObject { ["type"] = "integer" }
                            },
                            ["required"] = new JArray("store", "id", "language", "version")
                        }
                    }
                },
                new JArray("prompt"),
                readOnly: false);

            // The only tool marked read-only; approving pending tool calls happens through retries
            // of this tool rather than through a separate approval tool.
            yield return Tool(StatusTool, "Agent status",
                "Returns the status, cost and last answer of an agent started with agent-start. When the agent waits for approvals, the client is asked to approve them.",
                new JObject { ["agentId"] = agentId }, new JArray("agentId"), readOnly: true);

            yield return Tool(SendTool, "Send message to agent",
                "Sends a follow-up prompt to an agent started with agent-start. A busy agent picks it up when its " +
                "current work ends.",
                new JObject { ["agentId"] = agentId, ["prompt"] = new JObject { ["type"] = "string" } },
                new JArray("agentId", "prompt"), readOnly: false);

            yield return Tool(CancelTool, "Cancel agent",
                "Stops an agent started with agent-start.",
                new JObject { ["agentId"] = agentId, ["reason"] = new JObject { ["type"] = "string" } },
                new JArray("agentId"), readOnly: false);
        }

        /// <summary>
        /// Entry point for the four tool names. Errors about the caller's input come back as tool
        /// results, while scope and unknown-name problems throw InvalidParams.
        /// </summary>
        public async Task<JObject> CallAsync(McpCallContext call, McpPrincipal principal, McpAccessSettings settings,
            string name, JObject arguments, JObject parameters)
        {
            // Without the agents scope the error reads exactly like that for an unknown name,
            // matching Definitions, which hides the tools from such a principal.
            if (!principal.HasScope("ixrovik:agents"))
            {
                throw McpException.InvalidParams("Unknown tool: " + name);
            }

            // A missing arguments object becomes empty, so ReadString and LoadOwnRunAsync report
            // absent values instead of failing on null.
            arguments ??= new JObject();

            // Starting, messaging and cancelling must be admitted first.
            if (name is StartTool or SendTool or CancelTool)
            {
                // A non-null result is a ready refusal returned to the client as is. agent-status
                // skips this admission and relies on PollLimiter in StatusAsync instead.
                JObject refusal = McpToolBridge.TryAdmitCall(principal, settings);
                if (refusal != null)
                {
                    return refusal;
                }
            }

            switch (name)
            {
                case StartTool: return await StartAsync(principal, settings, arguments);
                case StatusTool: return await StatusAsync(call, principal, settings, arguments, parameters);
                case SendTool: return await SendAsync(principal, settings, arguments);
                case CancelTool: return await CancelAsync(principal, arguments);
                default: throw McpException.InvalidParams("Unknown tool: " + name);
            }
        }

        /// <summary>
        /// Cheap checks come first (prompt, profile, quota, mode, cost limit, items, item
        /// readability). Only then is the grant lock taken and the grant re-checked, and only after
        /// that is anything persisted, so a refused start leaves no agent behind.
        /// </summary>
        private async Task<JObject> StartAsync(McpPrincipal principal, McpAccessSettings settings, JObject arguments)
        {
            // ReadString trims, so a prompt of only whitespace counts as missing.
            string prompt = ReadString(arguments, "prompt") ?? "";
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return McpToolBridge.ToolError("prompt is required.");
            }

            // Returns null both for an unknown id and for a profile hidden from the overview, so
            // the two cases give the same error.
            AgentProfile profile = ResolveProfile(principal, ReadString(arguments, "profileId"));
            if (profile == null)
            {
                return McpToolBridge.ToolError("The agent profile does not exist or is not available to you.");
            }

            if (await _quotaService.CostQuotaExceeded(principal.UserName))
            {
                return McpToolBridge.ToolError("Your AI usage quota is used up. Ask an administrator to raise it.");
            }

            // The policy starts from the principal: write allowed only with ixrovik:write,
            // approval for writes from the principal's ask-before-writes setting, and the
            // settings' maximum as cost ceiling; the next steps narrow it.
            McpExecutionPolicy policy = RunPolicy(principal, settings);

            var requestedMode = ReadString(arguments, "mode");
            // An unrecognised mode is refused rather than defaulted; only an absent mode becomes
            // autonomous.
            if (requestedMode != null && !AgentModes.IsRecognized(requestedMode))
            {
                return McpToolBridge.ToolError("mode must be autonomous, supervised or read-only.");
            }

            // The mode the policy grants, not the requested one, is stored on the agent, sent in
            // the run request and returned to the client.
            string mode = policy.EffectiveMode(requestedMode ?? "autonomous");
            // Read-only mode also clears the write flag in the policy, so the run cannot write
            // even if the connection holds ixrovik:write.
            if (mode == "read-only")
            {
                policy.WriteAllowed = false;
            }

            // The ceiling is replaced by the run's own limit, so the policy written into the
            // context carries the same number as Agent.CostLimit.
            decimal costLimit = ResolveCostLimit(arguments, profile, settings);
            policy.CostCeiling = costLimit;

            // On bad input ReadItems returns null and sets the error, so the error, not the list,
            // decides here.
            List<AgentItemDescriptor> items = ReadItems(arguments, out string itemError);
            if (itemError != null)
            {
                return McpToolBridge.ToolError(itemError);
            }

            // Returns null when every item resolves and is readable, otherwise a message for the
            // client.
            string unreadableItem = await UnreadableItemAsync(principal.UserName, items);
            if (unreadableItem != null)
            {
                return McpToolBridge.ToolError(unreadableItem);
            }

            // The same context object goes to both the stored agent and the run request. WriteTo
            // records the policy; LoadOwnRunAsync and StopRunsOfGrantAsync later read one back
            // with McpExecutionPolicy.FromAgent and compare its grant id.
            var context = new AgentContextData { Items = items, AdditionalData = new Dictionary<string, object>() };
            policy.WriteTo(context);

            // The using declaration releases the lock when the method returns. A null lock means
            // it was not acquired within GrantLockTimeout.
            using var grantLock = await McpGrantLock.TryAcquireAsync(_store, principal.GrantId, GrantLockTimeout);
            if (grantLock == null)
            {
                return McpToolBridge.ToolError("Another call of this connection is still running. Try again shortly.");
            }

            // Re-read under the lock; a revoked or missing grant throws an McpException with HTTP
            // status 401 instead of returning a tool error.
            await EnsureGrantActiveAsync(grantLock, principal);

            // Fresh agent and session ids for every start. The name uses the trimmed prompt cut to
            // 60 characters, so a 100-character prompt gives "MCP: " plus 60 characters and "…".
            // Visibility is private to the connected user.
            var agent = new Agent
            {
                Id = Guid.NewGuid(),
                Name = "MCP: " + Truncate(prompt.Trim(), 60),
                SessionId = Guid.NewGuid(),
                UserId = principal.UserName,
                UserDisplayName = principal.UserName,
                ProfileId = profile.Id,
                ProfileName = profile.Name,
                Mode = mode,
                CostLimit = costLimit,
                VisibilityModeValue = AgentVisibilityMode.Private,
                Context = context
            };

            // The agent record is stored before the run request, which refers to it by AgentId.
            await _agentRepository.CreateAgentAsync(agent);

            // Returned to the client alongside the agent id; the run request uses it as its
            // RequestId.
            var requestId = Guid.NewGuid();
            var request = new RunAgentRequest
            {
                AgentId = agent.Id,
                RequestId = requestId,
                SessionId = agent.SessionId,
                ProfileId = profile.Id,
                Mode = mode,
                UserId = principal.UserName,
                UserDisplayName = principal.UserName,
                Message = prompt,
                TriggerSource = "Ixrovik.Mcp",
                // The connection is not an editor client: no editor UI handlers, asynchronous.
                SkipInteractiveInstructions = true,
                Context = context,
                MessageOrigin = "user"
            };

            // Only an Error status is treated as a failed start; a null response counts as
            // started. The agent created above stays stored in either case.
            RunAgentResponse response = await _execution.RunAgentAsync(request);
            if (response != null && response.Status == AgentExecutionStatus.Error)
            {
                return McpToolBridge.ToolError("The agent could not start: " + (response.Message ?? response.Reason ?? "unknown error"));
            }

            // Re-read so the reply shows the status after the run request; if the agent cannot be
            // read back it is reported as New.
            Agent stored = await _agentRepository.GetAgentAsync(agent.Id, false, false);

            return Structured("Agent started. Poll agent-status with this agentId.", new JObject
            {
                ["agentId"] = agent.Id.ToString("D"),
                ["requestId"] = requestId.ToString("D"),
                ["status"] = StatusName(stored?.Status ?? AgentChatStatus.New),
                ["mode"] = mode,
                ["costLimit"] = costLimit
            });
        }

        /// <summary>
        /// Order: rate limit, ownership check, approvals carried by a retry, then the pending list,
        /// which decides between an approval request and a plain status.
        /// </summary>
        private async Task<JObject> StatusAsync(McpCallContext call, McpPrincipal principal, McpAccessSettings settings,
            JObject arguments, JObject parameters)
        {
            // Repeated polling of a running agent is what a runaway client looks like.
            if (!PollLimiter.TryAcquire("grant:" + principal.GrantId.ToString("N"), settings.StatusPollsPerMinutePerGrant,
                TimeSpan.FromMinutes(1), out TimeSpan wait))
            {
                // The wait is rounded up to whole seconds with a minimum of 1, so 0.2 s reads
                // "Wait 1 seconds" and 2.1 s reads "Wait 3 seconds".
                return McpToolBridge.ToolError("Polling too often. Wait " + Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds)) + " seconds.");
            }

            // A malformed id, a run of another grant and a run the user can no longer fully access
            // all get this one message.
            Agent agent = await LoadOwnRunAsync(principal, arguments);
            if (agent == null)
            {
                return McpToolBridge.ToolError("No agent with this id was started by this connection.");
            }

            // The retry of a status call: its own earlier approvals.
            if (parameters?["inputResponses"] is JObject responses && !string.IsNullOrEmpty(ReadString(parameters, "requestState")))
            {
                string problem = await ApplyApprovalsAsync(principal, settings, agent,
                    ReadString(parameters, "requestState"), responses);
                if (problem != null)
                {
                    return McpToolBridge.ToolError(problem);
                }

                // Reloaded so the payload reflects the decisions just applied; if the reload
                // returns null, the earlier copy is kept.
                agent = await _agentRepository.GetAgentAsync(agent.Id, false, false) ?? agent;
            }

            // Pending tool calls are fetched only while the agent is in WaitingForApproval; in any
            // other status the list is empty and no approval is offered.
            List<AgentToolCall> pending = agent.Status == AgentChatStatus.WaitingForApproval
                ? await _agentRepository.GetUnapprovedToolCallsAsync(agent.Id)
                : new List<AgentToolCall>();

            JObject payload = await StatusPayloadAsync(agent, pending);

            if (pending.Any())
            {
                var protector = new McpRequestStateProtector(settings.SigningSecret);
                // An approval prompt is sent only when all three hold: the write scope, a
                // configured signing secret and a client that supports form elicitation.
                bool elicit = principal.HasScope("ixrovik:write") && protector.IsConfigured && call.SupportsFormElicitation;

                if (elicit)
                {
                    // Returns an input_required result instead of the status payload; the client
                    // answers it by retrying agent-status.
                    return ApprovalRequest(principal, protector, agent, pending);
                }

                // Without elicitation the status is still returned, with this hint added.
                payload["approvalHint"] = "The agent waits for approvals. Approve them in the Ixrovik editor, or use a client that supports approval prompts (elicitation).";
            }

            return Structured(DescribeStatus(payload), payload);
        }

        /// <summary>
        /// Queues a follow-up prompt for an owned run and triggers the orchestrator; prompt,
        /// ownership, scope and quota are checked before the grant lock is taken.
        /// </summary>
        private async Task<JObject> SendAsync(McpPrincipal principal, McpAccessSettings settings, JObject arguments)
        {
            string prompt = ReadString(arguments, "prompt") ?? "";
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return McpToolBridge.ToolError("prompt is required.");
            }

            Agent agent = await LoadOwnRunAsync(principal, arguments);
            if (agent == null)
            {
                return McpToolBridge.ToolError("No agent with this id was started by this connection.");
            }

            // Read-only agents may be prompted with read scope alone; any other mode needs
            // ixrovik:write, since the prompt can lead to changes.
            if (!AgentModes.IsReadOnly(agent.Mode) && !principal.HasScope("ixrovik:write"))
            {
                return McpToolBridge.ToolError("This agent can change content; sending it a prompt needs the ixrovik:write scope.");
            }

            if (await _quotaService.CostQuotaExceeded(principal.UserName))
            {
                return McpToolBridge.ToolError("Your AI usage quota is used up. Ask an administrator to raise it.");
            }

            using var grantLock = await McpGrantLock.TryAcquireAsync(_store, principal.GrantId, GrantLockTimeout);
            if (grantLock == null)
            {
                return McpToolBridge.ToolError("Another call of this connection is still running. Try again shortly.");
            }

            await EnsureGrantActiveAsync(grantLock, principal);

            // A closed agent is reopened before the prompt is queued, so the trigger below can
            // pick it up.
            if (agent.Status == AgentChatStatus.Closed)
            {
                await _orchestrator.ReopenClosedAgentAsync(agent.Id, principal.UserName);
            }

            // A null result means nothing was queued and the client is told to retry.
            AgentPromptQueue queued = await _agentRepository.AddPromptToQueueAsync(agent.Id, prompt, null,
                principal.UserName, null, 5, null);
            if (queued == null)
            {
                return McpToolBridge.ToolError("The message could not be queued. Try again.");
            }

            // Triggered after queueing; the status read next may already show the agent working on
            // the prompt.
            await _orchestrator.TriggerAgentForQueuedPromptsAsync(agent.Id);

            Agent current = await _agentRepository.GetAgentAsync(agent.Id, false, false);

            return Structured("Message queued; the agent works on it as soon as it is ready. Poll agent-status for the result.", new JObject
            {
                ["agentId"] = agent.Id.ToString("D"),
                ["queuedPromptId"] = queued.Id.ToString("D"),
                ["status"] = StatusName(current?.Status ?? agent.Status)
            });
        }

        /// <summary>
        /// Needs only ownership of the run; unlike start and send it takes no grant lock and does
        /// not check the write scope.
        /// </summary>
        private async Task<JObject> CancelAsync(McpPrincipal principal, JObject arguments)
        {
            Agent agent = await LoadOwnRunAsync(principal, arguments);
            if (agent == null)
            {
                return McpToolBridge.ToolError("No agent with this id was started by this connection.");
            }

            // A client-supplied reason is cut to 200 characters; without one a fixed reason is
            // used.
            StopAgentResponse response = await _execution.StopAgentAsync(new StopAgentRequest
            {
                AgentId = agent.Id,
                Reason = Truncate(ReadString(arguments, "reason") ?? "Cancelled from an MCP client", 200),
                Source = "Ixrovik.Mcp",
                RequestedBy = principal.UserName
            });

            // Pending prompts are put on hold after the stop call, whether or not that call
            // reports success.
            await _agentRepository.HoldPendingPromptsAsync(agent.Id);

            // Only an explicit Success of true counts as stopped; a null response or false reads
            // "The agent was not running."
            return Structured(response?.Success == true ? "Agent stopped." : "The agent was not running.", new JObject
            {
                ["agentId"] = agent.Id.ToString("D"),
                ["stopped"] = response?.Success == true
            });
        }

        /// <summary>
        /// Stops every open run that the status store lists for a revoked grant. Each agent is
        /// checked against its own policy before being stopped, and a failure is logged and the
        /// loop goes on with the next agent.
        /// </summary>
        public async Task StopRunsOfGrantAsync(OAuthGrantRecord grant)
        {
            foreach (Guid agentId in await _statusStore.GetOpenAgentsOfGrantAsync(grant.UserName, grant.GrantId))
            {
                try
                {
                    Agent agent = await _agentRepository.GetAgentAsync(agentId, false, false);
                    // Skips agents with no readable policy or whose policy names another grant, so
                    // only runs started through this grant are stopped.
                    McpExecutionPolicy policy = McpExecutionPolicy.FromAgent(agent);
                    if (policy == null || policy.GrantId != grant.GrantId)
                    {
                        continue;
                    }

                    await _execution.StopAgentAsync(new StopAgentRequest
                    {
                        AgentId = agentId,
                        Reason = "MCP access revoked",
                        Source = "Ixrovik.Mcp",
                        RequestedBy = grant.UserName
                    });

                    await _agentRepository.HoldPendingPromptsAsync(agentId);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<McpAgentTools>($"[MCP] Stopping agent {agentId} after revoking grant {grant.GrantId} failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns null when the decisions were applied or when none matched, and a client-facing
        /// message otherwise. The signed state must verify, match this grant, agent and user, and
        /// its nonce must be unused before any tool call is approved or rejected.
        /// </summary>
        private async Task<string> ApplyApprovalsAsync(McpPrincipal principal, McpAccessSettings settings, Agent agent,
            string requestState, JObject inputResponses)
        {
            if (!principal.HasScope("ixrovik:write"))
            {
                return "Approving changes needs the ixrovik:write scope.";
            }

            var protector = new McpRequestStateProtector(settings.SigningSecret);
            // An expired state gets its own message; every other verification failure reads as not
            // valid.
            if (!protector.TryUnprotect(requestState, DateTime.UtcNow, out McpApprovalState state, out string failure))
            {
                return failure == "expired" ? "The approval request expired. Call agent-status again." : "The approval request is not valid. Call agent-status again.";
            }

            // The state is bound to kind "agent", this grant, this agent and this user, comparing
            // the user name case-insensitively.
            if (state.Kind != "agent" || state.GrantId != principal.GrantId || state.AgentId != agent.Id
                || !string.Equals(state.UserName, principal.UserName, StringComparison.OrdinalIgnoreCase))
            {
                return "The approval does not match this agent. Call agent-status again.";
            }

            using var grantLock = await McpGrantLock.TryAcquireAsync(_store, principal.GrantId, GrantLockTimeout);
            if (grantLock == null)
            {
                return "Another call of this connection is still running. Try again shortly.";
            }

            // Checked under the lock, as in StartAsync, so decisions are never applied for a
            // revoked grant.
            await EnsureGrantActiveAsync(grantLock, principal);

            // The approver name is built the same way McpExecutionPolicy builds it for runs, from
            // the user and the client name.
            string approvedBy = new McpExecutionPolicy { UserName = principal.UserName, ClientName = principal.ClientName }.ApprovedBy;

            // Re-read under the lock, so only tool calls that are still unapproved can be decided.
            List<AgentToolCall> pending = await _agentRepository.GetUnapprovedToolCallsAsync(agent.Id);
            var decisions = new List<KeyValuePair<AgentToolCall, string>>();

            // state.ToolCalls maps each tool call id the user was shown to the digest of its
            // arguments; ids the client left unanswered are skipped.
            foreach (KeyValuePair<string, string> approved in state.ToolCalls)
            {
                string decision = McpRequestStateProtector.ReadDecision(inputResponses, McpToolBridge.ApprovalKey(approved.Key));
                if (decision == null)
                {
                    continue;
                }

                AgentToolCall call = pending.FirstOrDefault(tc => string.Equals(tc.ToolCallId, approved.Key, StringComparison.Ordinal));

                // Only the exact arguments the user was shown.
                if (call == null || !string.Equals(CanonicalJson.Digest(call.FunctionArguments), approved.Value, StringComparison.Ordinal))
                {
                    continue;
                }

                decisions.Add(new KeyValuePair<AgentToolCall, string>(call, decision));
            }

            // Nothing matched: returns null without consuming the nonce, so no decision is
            // written.
            if (decisions.Count == 0)
            {
                return null;
            }

            // Consumed after the decisions are collected and before any is applied; a replay of
            // the same state is refused here. The nonce is stored as a SHA-256 hash together with
            // the state's expiry.
            if (!await _store.TryConsumeApprovalNonceAsync(SignedTokenHelper.Sha256(state.Nonce), principal.GrantId,
                DateTimeOffset.FromUnixTimeSeconds(state.ExpiresUnix).UtcDateTime))
            {
                return "This approval was already used. Call agent-status again.";
            }

            foreach (KeyValuePair<AgentToolCall, string> pair in decisions)
            {
                AgentToolCall call = pair.Key;

                // Any decision ReadDecision returns other than "accept" rejects the call.
                if (pair.Value == "accept")
                {
                    await _agentRepository.ApproveToolCallAsync(agent.Id, call.MessageId, call.ToolCallId, approvedBy);
                }
                else
                {
                    await _agentRepository.RejectToolCallAsync(agent.Id, call.MessageId, call.ToolCallId, approvedBy, "REJECTED via MCP");
                }
            }

            Agent current = await _agentRepository.GetAgentAsync(agent.Id, false, false);

            // A closed agent is reopened before it is resumed, matching the order in SendAsync.
            if (current?.Status == AgentChatStatus.Closed)
            {
                await _orchestrator.ReopenClosedAgentAsync(agent.Id, principal.UserName);
            }

            await _execution.ResumeAgentAsync(agent.Id);

            return null;
        }

        /// <summary>
        /// Builds an input_required result for at most the first 20 pending calls, with one
        /// elicitation per tool call id. The signed state records each call's argument digest, so
        /// ApplyApprovalsAsync can later refuse decisions for arguments that changed.
        /// </summary>
        private JObject ApprovalRequest(McpPrincipal principal, McpRequestStateProtector protector, Agent agent,
            List<AgentToolCall> pending)
        {
            var state = McpRequestStateProtector.NewState(principal.GrantId, principal.UserName, "agent", DateTime.UtcNow);
            state.AgentId = agent.Id;

            var requests = new JObject();

            foreach (AgentToolCall call in pending.Take(20))
            {
                // Calls without an id cannot be matched on retry, so they are left out of both the
                // state and the prompts.
                if (string.IsNullOrEmpty(call.ToolCallId))
                {
                    continue;
                }

                state.ToolCalls[call.ToolCallId] = CanonicalJson.Digest(call.FunctionArguments);

                // The approval shows the arguments verbatim.
                string message = "The agent \"" + agent.Name + "\" wants to run \"" + call.FunctionName + "\".\n" +
                    "Arguments: " + Truncate(call.FunctionArguments ?? "{}", 2000);

                requests[McpToolBridge.ApprovalKey(call.ToolCallId)] = McpToolBridge.ApprovalElicitation(message);
            }

            return new JObject
            {
                ["resultType"] = "input_required",
                ["inputRequests"] = requests,
                ["requestState"] = protector.Protect(state)
            };
        }

        /// <summary>
        /// Completed covers Completed, Idle and Closed, and failed covers Error and
        /// CostLimitReached; waitingForApproval is true only when the pending list is non-empty.
        /// Texts are truncated: the last message to 20000 characters and each argument string to
        /// 2000.
        /// </summary>
        private async Task<JObject> StatusPayloadAsync(Agent agent, List<AgentToolCall> pending)
        {
            string lastMessage = await _statusStore.GetLastAssistantMessageAsync(agent.Id);

            var payload = new JObject
            {
                ["agentId"] = agent.Id.ToString("D"),
                ["status"] = StatusName(agent.Status),
                ["completed"] = agent.Status == AgentChatStatus.Completed || agent.Status == AgentChatStatus.Idle
                    || agent.Status == AgentChatStatus.Closed,
                ["failed"] = agent.Status == AgentChatStatus.Error || agent.Status == AgentChatStatus.CostLimitReached,
                ["waitingForApproval"] = pending.Any(),
                ["cost"] = agent.TotalCost,
                ["imageCost"] = agent.TotalImageCost,
                ["descendantCost"] = agent.DescendantCost,
                ["costLimit"] = McpExecutionPolicy.EffectiveCostLimit(agent),
                ["lastAssistantMessage"] = Truncate(lastMessage, 20000),
                ["pendingApprovals"] = new JArray(pending.Select(p => new JObject
                {
                    ["toolCallId"] = p.ToolCallId,
                    ["tool"] = p.FunctionName,
                    ["arguments"] = Truncate(p.FunctionArguments, 2000)
                }))
            };

            return payload;
        }

        /// <summary>
        /// Turns the payload into the text block: "Status: &lt;name&gt;.", then " Waiting for
        /// approvals." when approvals are pending, then a blank line and the last assistant message
        /// if there is one.
        /// </summary>
        private static string DescribeStatus(JObject payload)
        {
            var status = (string)payload["status"];
            var message = (string)payload["lastAssistantMessage"];

            var text = "Status: " + status + ".";
            if ((bool)payload["waitingForApproval"])
            {
                text += " Waiting for approvals.";
            }

            return string.IsNullOrWhiteSpace(message) ? text : text + "\n\n" + message;
        }

        /// <summary>
        /// Returns the agent only if the id parses, the agent has a policy that is not direct and
        /// that names this grant, and the visibility service still gives the user full access under
        /// their current roles; otherwise null.
        /// </summary>
        private async Task<Agent> LoadOwnRunAsync(McpPrincipal principal, JObject arguments)
        {
            if (!Guid.TryParse(ReadString(arguments, "agentId"), out Guid agentId))
            {
                return null;
            }

            Agent agent = await _agentRepository.GetAgentAsync(agentId, false, false);
            McpExecutionPolicy policy = McpExecutionPolicy.FromAgent(agent);
            if (agent == null || policy == null || policy.IsDirect || policy.GrantId != principal.GrantId)
            {
                return null;
            }

            // Still the same user, still visible to them now.
            ContentSubject subject = ContentSubjects.DescribeAccount(principal.UserName);
            // If the account cannot be described, the check runs with no roles and without
            // administrator rights.
            AgentAccessLevel access = await _visibility.GetAccessLevelAsync(agent, principal.UserName,
                subject?.RoleNames?.ToList() ?? new List<string>(), subject?.IsAdministrator ?? false);

            return access == AgentAccessLevel.FullAccess ? agent : null;
        }

        private async Task EnsureGrantActiveAsync(McpGrantLock grantLock, McpPrincipal principal)
        {
            // Looked up through the lock's connection; a missing or inactive grant ends the call
            // with JSON-RPC error -32600 and HTTP status 401.
            OAuthGrantRecord grant = await _store.GetGrantAsync(grantLock.Connection, null, principal.GrantId);
            if (grant == null || !grant.IsActive)
            {
                throw new McpException(-32600, "This connection has been revoked. Sign in again.", null, 401);
            }
        }

        /// <summary>
        /// Runs inside McpGrantAccount.Read for the principal. Profiles hidden from the overview
        /// are never returned. An id that is not a GUID falls back to the configured default id.
        /// Any target, explicit or default, must match exactly or the result is null; only when
        /// there is no target at all does it pick a profile named "Default", else the first visible
        /// one.
        /// </summary>
        internal AgentProfile ResolveProfile(McpPrincipal principal, string profileId)
        {
            return McpGrantAccount.Read(principal, () =>
            {
                Guid? target = Guid.TryParse(profileId, out Guid id) ? id : _ixrovikSettings.GetDefaultAgentProfileId();

                List<AgentProfile> profiles = _profileProvider.GetProfiles()
                    .Where(p => p != null && !p.HiddenFromOverview).ToList();

                if (target.HasValue)
                {
                    return profiles.FirstOrDefault(p => p.Id == target.Value);
                }

                return profiles.FirstOrDefault(p => string.Equals(p.Name, "Default", StringComparison.OrdinalIgnoreCase))
                    ?? profiles.FirstOrDefault();
            });
        }

        /// <summary>
        /// IsDirect false and Headless true mark the run as a connection run; LoadOwnRunAsync
        /// refuses agents whose policy is direct.
        /// </summary>
        private static McpExecutionPolicy RunPolicy(McpPrincipal principal, McpAccessSettings settings)
        {
            return new McpExecutionPolicy
            {
                GrantId = principal.GrantId,
                UserName = principal.UserName,
                ClientName = principal.ClientName,
                IsDirect = false,
                Headless = true,
                WriteAllowed = principal.HasScope("ixrovik:write"),
                RequireApprovalForWrites = principal.AskBeforeWrites,
                CostCeiling = settings.MaxAgentCostLimit
            };
        }

        /// <summary>
        /// Picks the requested number, else the profile's limit, else the ceiling. A zero or
        /// negative value becomes the ceiling, and the result never exceeds it. With a ceiling of
        /// 5: a request of 12 gives 5, a request of 0 gives 5, no request with a profile limit of 2
        /// gives 2. A string such as "3" is not a number here and is ignored.
        /// </summary>
        private static decimal ResolveCostLimit(JObject arguments, AgentProfile profile, McpAccessSettings settings)
        {
            decimal ceiling = settings.MaxAgentCostLimit;
            decimal requested = arguments["costLimit"] is { Type: JTokenType.Float or JTokenType.Integer } value
                ? value.Value<decimal>()
                : profile.CostLimit ?? ceiling;

            if (requested <= 0)
            {
                requested = ceiling;
            }

            return Math.Min(requested, ceiling);
        }

        /// <summary>
        /// Reads the items an agent should work on. They are exact coordinates: an item id alone is
        /// not enough, because every store has one.
        /// </summary>
        internal static List<AgentItemDescriptor> ReadItems(JObject arguments, out string error)
        {
            error = null;

            var items = new List<AgentItemDescriptor>();
            JToken token = arguments["items"];
            // An absent or null items value is not an error and yields an empty list.
            if (token == null || token.Type == JTokenType.Null)
            {
                return items;
            }

            // Anything other than an array, or more than 20 entries, fails the whole call with a
            // null list and this error.
            if (!(token is JArray array) || array.Count > 20)
            {
                error = "items must be an array of at most 20 exact coordinates {store, id, language, version}.";
                return null;
            }

            foreach (JToken entry in array)
            {
                // An item coordinate is parsed as Load Item arguments.
                var coordinate = entry is JObject
                    ? new JObject
                      {
                          ["coordinateVersion"] = 1,
                          ["store"] = entry["store"]?.DeepClone(),
                          ["itemId"] = entry["id"]?.DeepClone(),
                          ["language"] = entry["language"]?.DeepClone(),
                          ["version"] = entry["version"]?.DeepClone()
                      }
                    : null;

                // Rejects the whole list on the first entry that is not an object, has a property
                // besides store, id, language and version, or fails LoadItemArgumentsContract
                // parsing.
                if (coordinate is null ||
                    ((JObject)entry).Properties().Any(p => p.Name != "store" && p.Name != "id"
                                                            && p.Name != "language" && p.Name != "version")
                    || !LoadItemArgumentsContract.TryParse(coordinate.ToString(Formatting.None), out var contract,
                                                            out _))
                {
                    error = "Each item must be an exact coordinate {store, id, language, version}; version 0 is the latest.";
                    return null;
                }

                // Fields come from the parsed contract, not the raw JSON, and the store becomes
                // the descriptor's Database.
                items.Add(new AgentItemDescriptor
                {
                    Database = contract.Store,
                    Id = contract.ItemId,
                    Language = contract.Language,
                    Version = contract.Version
                });
            }

            return items;
        }

        /// <summary>
        /// Confirms the account can read the items: a typo should not produce a running agent.
        /// </summary>
        internal static async Task<string> UnreadableItemAsync(string userName, IReadOnlyList<AgentItemDescriptor> items)
        {
            // No items means nothing to check.
            if (items == null || items.Count == 0)
            {
                return null;
            }

            if (!McpResourceProvider.AccountExists(userName))
            {
                return "The items cannot be read by this account.";
            }

            ActingSubject person = McpResourceProvider.PersonOf(userName);
            IReadOnlyList<string> routeRefusals = Array.Empty<string>();

            // The check runs through PersonReadRoute for the account's person and under
            // McpGrantAccount.Read. Refusals reported by the route take precedence over a missing
            // item.
            AgentItemDescriptor missing = await PersonReadRoute.RunAsync(person, ContractAgentReads.Stores,
                () => Task.FromResult(McpGrantAccount.Read(userName, () =>
                {
                    foreach (AgentItemDescriptor item in items)
                    {
                        // The id comes from an item that passed ReadItems.
                        var id = Guid.Parse(item.Id);

                        // Looked up by store, id, language and requested version; the returned row
                        // is compared field by field below.
                        AgentItemRow row = ContractAgentReads.Describe(item.Database, id, item.Language, item.Version);

                        // Resolved nothing, or exactly what was named - not a discovery.
                        if (row is null || row.Id != id
                            || !string.Equals(row.StoreId, item.Database, StringComparison.Ordinal)
                            || !string.Equals(row.Locale, item.Language, StringComparison.Ordinal)
                            || (item.Version > 0 && row.Version != item.Version)
                            || !(AgentAccess.NamedSubject(userName) is ContentSubject subject)
                            || ContractAccess.MayReadAt(item.Database, id, item.Language, row.Version,
                                    subject) != true)
                        {
                            // The first failing item is returned and the rest are not checked.
                            // Version 0 accepts whatever version resolves, and read access is then
                            // checked at that row's version.
                            return item;
                        }
                    }

                    return null;
                })), refused => routeRefusals = refused);

            if (routeRefusals.Count > 0)
            {
                return string.Join(" ", routeRefusals);
            }

            // Unreadable and missing items get the same message, naming the item id, store and
            // language.
            return missing == null
                ? null
                : "Item " + missing.Id + " was not found in store " + missing.Database + " (" + missing.Language + ").";
        }

        /// <summary>
        /// Wraps a tool definition with an object input schema; destructiveHint is always the
        /// inverse of readOnlyHint, and openWorldHint is always false.
        /// </summary>
        private static JObject Tool(string name, string title, string description, JObject properties, JArray required,
            bool readOnly)
        {
            return new JObject
            {
                ["name"] = name,
                ["title"] = title,
                ["description"] = description,
                ["inputSchema"] = new JObject { ["type"] = "object", ["properties"] = properties, ["required"] = required },
                ["annotations"] = new JObject
                {
                    ["readOnlyHint"] = readOnly,
                    ["destructiveHint"] = !readOnly,
                    ["openWorldHint"] = false
                }
            };
        }

        /// <summary>
        /// Every success carries the same facts twice: a text block for display and
        /// structuredContent for machine use.
        /// </summary>
        private static JObject Structured(string text, JObject structured)
        {
            return new JObject
            {
                ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = text }),
                ["structuredContent"] = structured,
                ["isError"] = false
            };
        }

        private static string StatusName(AgentChatStatus status)
        {
            // One source of truth for the vocabulary the client sees.
            return AgentStatusContract.ToClientStatus(status);
        }

        /// <summary>
        /// Returns the trimmed value only for JSON strings, so {"agentId": 5} reads as null and an
        /// absent or null token gives null.
        /// </summary>
        private static string ReadString(JToken token, string name)
        {
            JToken value = token?[name];
            return value != null && value.Type == JTokenType.String ? ((string)value).Trim() : null;
        }

        private static string Truncate(string value, int max)
        {
            // Appends "…" after cutting, so a truncated result is max + 1 characters long; null
            // and short strings are returned unchanged.
            return value == null || value.Length <= max ? value : value.Substring(0, max) + "…";
        }
    }
}

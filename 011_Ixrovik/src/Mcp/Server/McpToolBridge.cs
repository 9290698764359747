using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Ai.Mcp;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Mcp.OAuth;
using Ixrovik.Security;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Mcp.Server
{
    /// <summary>
    /// Bridges the MCP tool calls to <see cref="AgentFunctions"/>, the same execution path the
    /// agents use.
    ///
    /// The bridge always uses a dispatcher limited to the tool IDs in the effective MCP
    /// configuration, calls tools through these checked paths, and enforces approvals through MCP
    /// form elicitation. A tool result that asks for approval comes back to the client as an
    /// incomplete <c>tools/call</c> with an elicitation request embedded, carrying the request
    /// signed, short-lived and bound to the exact call, so that the retried call cannot be
    /// replayed as a different one.
    /// </summary>
    public class McpToolBridge
    {
        private readonly McpToolCatalog _catalog;
        private readonly McpGrantAgentService _grantAgents;
        private readonly OAuthStore _store;
        private readonly McpService _mcpService;
        private readonly Ixrovik.Ai.QuotaService _quotaService;
        private readonly IAgentPersistentLogService _auditLog;
        private readonly ITraceLog _traceLog;

        private static readonly TimeSpan GrantLockTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// This limiter is static and shared by all bridge instances. 20000 is its bound.
        /// </summary>
        private static readonly BoundedRateLimiter CallLimiter = new BoundedRateLimiter(20000);
        /// <summary>
        /// This cache is static, so every bridge instance shares it. Keys are user name plus scope
        /// key, compared ordinally.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CachedList> ListCache = new ConcurrentDictionary<string, CachedList>(StringComparer.Ordinal);
        private static readonly TimeSpan ListCacheDuration = TimeSpan.FromMinutes(5);

        private sealed class CachedList
        {
            public McpAccessSettings Settings;
            public JArray Tools;
            public DateTime ExpiresUtc;
        }

        public McpToolBridge(McpToolCatalog catalog, McpGrantAgentService grantAgents, OAuthStore store,
            McpService mcpService, Ixrovik.Ai.QuotaService quotaService, IAgentPersistentLogService auditLog, ITraceLog traceLog)
        {
            _catalog = catalog;
            _grantAgents = grantAgents;
            _store = store;
            _mcpService = mcpService;
            _quotaService = quotaService;
            _auditLog = auditLog;
            _traceLog = traceLog;
        }

        /// <summary>The tools this connection may use, built exactly the way execution resolves them.</summary>
        /// <param name="extraTools">
        /// Protocol-level sibling tools (see <see cref="McpSchemaConverter.ToolsOf"/>), resolved per
        /// request by the caller and appended here.
        /// </param>
        public async Task<JObject> ListToolsAsync(McpCallContext call, McpPrincipal principal, McpAccessSettings settings, IEnumerable<JObject> extraTools)
        {
            // The catalog only changes when configuration or the permission model changes. The
            // cached entry remembers the settings reference, so a configuration change naturally
            // misses the cache.
            var cacheKey = principal.UserName + "|" + principal.ScopeKey;
            JArray tools;

            CachedList cached;
            // A cached entry is used only while it is unexpired and was built from this exact
            // settings instance; any other settings object rebuilds the list even if its values
            // are equal.
            if (ListCache.TryGetValue(cacheKey, out cached) && cached.ExpiresUtc > DateTime.UtcNow && ReferenceEquals(cached.Settings, settings))
            {
                // Callers get a copy, so later filtering or edits to the returned list never reach
                // the cached array.
                tools = (JArray)cached.Tools.DeepClone();
            }
            else
            {
                var toolSet = _catalog.Build(settings, principal);
                var listingAgent = McpGrantAgentService.TransientAgent(principal);
                var dispatcher = CreateDispatcher(toolSet);
                var context = CreateContext(listingAgent, principal, toolSet);
                var nameMap = McpToolNameMap.Build(dispatcher.RegisteredTools.Keys);

                var entriesByItem = toolSet.Entries.ToDictionary(e => e.ItemName, StringComparer.InvariantCultureIgnoreCase);
                tools = new JArray();
                foreach (var fn in (await McpGrantAccount.Start(principal, () => dispatcher.GetFunctions(context)))
                    .OrderBy(f => nameMap.GetName(f.name), StringComparer.Ordinal))
                {
                    string publicName = nameMap.GetName(fn.name);
                    // Functions the name map gives no public name for are left out of the listing.
                    if (publicName == null) continue;
                    var registered = dispatcher.RegisteredTools[fn.name];

                    McpToolEntry entry;
                    // A registered tool with no matching catalog entry counts as not read-only, so
                    // it is advertised with destructiveHint true.
                    entriesByItem.TryGetValue(registered.ToolConfig?.Key ?? string.Empty, out entry);
                    bool readOnly = entry?.IsRead ?? false;

                    JObject tool = new JObject
                    {
                        ["name"] = publicName,
                        ["title"] = !string.IsNullOrWhiteSpace(registered.ToolConfig?.Label) ? registered.ToolConfig.Label : fn.name,
                        ["description"] = fn.description ?? string.Empty,
                        ["inputSchema"] = McpSchemaConverter.ToInputSchema(JObject.FromObject(fn.parameters ?? new GptFunctionParameters())),
                        // Hints only: access is enforced when a tool is actually called.
                        ["annotations"] = new JObject
                        {
                            ["readOnlyHint"] = readOnly,
                            ["destructiveHint"] = !readOnly,
                            ["openWorldHint"] = false
                        },
                        // Lets clients accept results up to MaxResultSizeChars, for example inline images.
                        ["_meta"] = new JObject
                        {
                            ["anthropic/maxResultSizeChars"] = MaxResultSizeChars
                        }
                    };

                    tools.Add(tool);
                }

                // A copy is stored, so the cached array stays independent of the list returned
                // from this call.
                ListCache[cacheKey] = new CachedList
                {
                    Settings = settings,
                    Tools = (JArray)tools.DeepClone(),
                    ExpiresUtc = DateTime.UtcNow.Add(ListCacheDuration)
                };
            }

            // Protocol-level sibling tools are added after the cached catalog, per request: they
            // can change between connections and must never be baked into the cache. A catalog
            // tool whose name collides with an extra tool is replaced by the extra tool.
            var extras = (extraTools ?? Enumerable.Empty<JObject>()).ToList();
            // An extra tool without a "name" adds a null name, which matches no catalog tool,
            // because the cached tools always carry a name.
            var extraNames = new HashSet<string>(extras.Select(e => (string)e["name"]), StringComparer.Ordinal);
            tools = new JArray(tools.Where(t => !extraNames.Contains((string)t["name"])));
            foreach (var extra in extras) tools.Add(extra);

            // Deterministic order: ordinal by name, regardless of cache state or extra-tool position.
            return new JObject
            {
                ["tools"] = new JArray(tools.OrderBy(t => (string)t["name"], StringComparer.Ordinal)),
                // The actual cache window is ListCacheDuration.
                ["ttlMs"] = (int)ListCacheDuration.TotalMilliseconds,
                ["cacheScope"] = "private"
            };
        }

        private Ixrovik.Ai.Functions.AgentFunctions CreateDispatcher(McpToolSet toolSet)
        {
            return new AgentFunctions(_traceLog, _catalog.AllFunctions, toolSet.ToDispatchInput(), _mcpService);
        }

        private static AgentFunctionCallContext CreateContext(Agent agent, McpPrincipal principal, McpToolSet toolSet)
        {
            var policy = McpGrantAgentService.CreateDirectPolicy(principal, toolSet.ReadOnlyFunctionNames);
            // The context runs in the mode that the direct policy derives from "autonomous", and
            // approvals come through McpPolicy.
            var context = AgentFunctionCallContext.Create(agent, policy.EffectiveMode("autonomous"), null, null);
            context.McpPolicy = policy;
            context.UserId = principal.UserName;
            context.ImpersonatedUserName = principal.UserName;
            return context;
        }

        /// <summary>Largest tool result text, in characters, that this server returns.</summary>
        public const int MaxResultSizeChars = 200000;

        /// <summary>The largest image we return inline, in base64 characters (about 6 MB of data).</summary>
        private const int MaxImageBase64Chars = 8 * 1024 * 1024;

        public static JObject MapResult(ToolCallResult result)
        {
            string text = ToolCallResultSerializer.Serialize(result);
            // An error-only result has nothing else to say, so the bare error text replaces the
            // serialized result.
            if (string.IsNullOrEmpty(result.Error) == false && string.IsNullOrEmpty(result.Message) && string.IsNullOrEmpty(result.Json))
            {
                text = result.Error;
            }

            var content = new JArray
            {
                new JObject
                {
                    ["type"] = "text",
                    ["text"] = Truncate(text ?? string.Empty, MaxResultSizeChars)
                }
            };

            // Images a tool produced are also returned as native image content, so MCP clients
            // can render them inline.
            foreach (var image in ImagesOf(result))
                content.Add(image);

            var mapped = new JObject
            {
                ["content"] = content,
                ["isError"] = !string.IsNullOrEmpty(result.Error)
            };

            if (!string.IsNullOrWhiteSpace(result.Json))
            {
                try
                {
                    var json = JToken.Parse(result.Json);
                    // structuredContent must be an object. An array is wrapped as {"items":
                    // [...]}, and a scalar is left to the text content.
                    if (json is JObject)
                        mapped["structuredContent"] = json;
                    else if (json is JArray)
                        mapped["structuredContent"] = new JObject { ["items"] = json };
                }
                catch (JsonException)
                {
                    // Not valid JSON; the text content carries the value.
                }
            }

            return mapped;
        }

        /// <summary>The images a tool produced, as MCP image content.</summary>
        /// <remarks>
        /// Only base64-encoded images inside the size limit are returned: inline image content
        /// must be base64, and returning a remote URL here would hand the client a fetch target
        /// chosen by the tool result rather than by this server.
        /// </remarks>
        internal static IEnumerable<JObject> ImagesOf(ToolCallResult result)
        {
            // Absent ModelContent, or a string, which is enumerable too.
            if (!(result?.ModelContent is System.Collections.IEnumerable enumerable) || result.ModelContent is string)
                yield break;

            foreach (var item in enumerable)
            {
                string url = (item as ImageChatContent)?.ImageUrl?.Url;
                if (string.IsNullOrEmpty(url) || !url.StartsWith("data:image/", StringComparison.Ordinal))
                    continue;

                int comma = url.IndexOf(',');
                if (comma < 0)
                    continue;

                // Index 5 skips "data:". For "data:image/png;base64,AAAA" the comma is at index
                // 22, the header is "image/png;base64" and the mime type is "image/png".
                string header = url.Substring(5, comma - 5);          // "image/png;base64"
                // The limit counts only the base64 characters after the comma, so an 8 MiB payload
                // passes and one character more is skipped.
                if (!header.EndsWith(";base64", StringComparison.Ordinal) || url.Length - comma - 1 > MaxImageBase64Chars)
                    continue;

                yield return new JObject
                {
                    ["type"] = "image",
                    ["data"] = url.Substring(comma + 1),
                    ["mimeType"] = header.Substring(0, header.Length - ";base64".Length)
                };
            }
        }

        public static JObject ToolError(string message)
        {
            return new JObject
            {
                ["content"] = new JArray { new JObject { ["type"] = "text", ["text"] = message } },
                ["isError"] = true
            };
        }

        private static string Truncate(string value, int max)
        {
            if (value == null)
                return null;

            // The ellipsis is appended after the cut, so a 200001-character text comes back as
            // 200000 characters plus one.
            if (value.Length > max)
                return value.Substring(0, max) + "…";

            return value;
        }

        /// <summary>
        /// Admits a tool call against the grant's own rate limit. Returns a tool error result when
        /// the limit is reached, null when the call may proceed.
        /// </summary>
        public static JObject TryAdmitCall(McpPrincipal principal, McpAccessSettings settings)
        {
            TimeSpan retryAfter;
            // The limiter key is per grant, not per user, and the window is one minute. The retry
            // hint is rounded up and is at least 1 second: 0.2 s gives 1, and 2.1 s gives 3.
            if (!CallLimiter.TryAcquire("grant:" + principal.GrantId.ToString("N"), settings.RequestsPerMinutePerGrant, TimeSpan.FromMinutes(1), out retryAfter))
                return ToolError("Rate limit reached for this connection. Try again in " + Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds)) + " seconds.");

            return null;
        }

        /// <summary>
        /// Calls a tool. Returns a JSON-RPC result: normally a CallToolResult-shaped object,
        /// or an elicitation request surfaced to the client as an input_required result.
        /// </summary>
        public async Task<JObject> CallToolAsync(McpCallContext call, McpPrincipal principal, McpAccessSettings settings, string toolName, JObject arguments, JObject parameters)
        {
            // The rate limit is checked before the tool set is built or the grant lock is taken,
            // so rejected calls cost no store access.
            var admitted = TryAdmitCall(principal, settings);
            if (admitted != null)
                return admitted;

            var toolSet = _catalog.Build(settings, principal);
            var dispatcher = CreateDispatcher(toolSet);

            var nameMap = McpToolNameMap.Build(dispatcher.RegisteredTools.Keys);
            string dispatchKey;
            // A name the map does not know and a tool outside the current catalog both give the
            // same "Unknown tool" error.
            if (!nameMap.TryGetDispatchKey(toolName, out dispatchKey))
                throw McpException.InvalidParams("Unknown tool: " + toolName);
            var registered = dispatcher.RegisteredTools[dispatchKey];
            var entry = toolSet.Entries.FirstOrDefault(e => string.Equals(e.ItemName, registered.ToolConfig?.Key, StringComparison.InvariantCultureIgnoreCase));
            if (entry == null)
                throw McpException.InvalidParams("Unknown tool: " + toolName);

            string argumentsJson = (arguments ?? new JObject()).ToString(Formatting.None);

            // Per-grant serialization against the continuation store: a connection must not run
            // concurrent tool calls against a DB blob that is only flushed when a call ends.
            // Held across the whole call.
            using (var grantLock = await McpGrantLock.TryAcquireAsync(_store, principal.GrantId, GrantLockTimeout))
            {
                // A null lock means the 30-second GrantLockTimeout passed while another call of
                // this grant held it.
                if (grantLock == null)
                    return ToolError("Another call of this connection is still running. Try again shortly.");

                // Revocation admits no new calls. A continuation belongs to the grant, not to one
                // consent: re-authorizing the same client reactivates it (see EnsureGrantAgentAsync).
                var grant = await _store.GetGrantAsync(grantLock.Connection, null, principal.GrantId);
                // A missing grant and an inactive grant are treated alike and answered with HTTP
                // 401.
                if (grant == null || !grant.IsActive)
                    throw new McpException(-32600, "This connection has been revoked. Sign in again.", modernHttpStatus: 401);

                var agent = await _grantAgents.EnsureGrantAgentAsync(principal, grant);
                var context = CreateContext(agent, principal, toolSet);

                // Validate arguments before admitting the call: this is the call that may carry an
                // approval elicitation. Required properties come from the tool's parameter schema.
                string validationError = await ValidateArgumentsAsync(principal, registered.Function, registered.ToolConfig, context, argumentsJson);
                // Invalid arguments are rejected before quota, approval and execution, so a
                // malformed call neither uses a nonce nor reaches the tool.
                if (validationError != null)
                    return ToolError("Invalid arguments: " + validationError);

                // An AI-backed tool without an allowance is denied outright, before any nested
                // model call or image work runs (see RecordCostAsync for the ledger).
                if (entry.IsAiCost && await IsQuotaExceededAsync(principal.UserName, entry.FunctionName))
                    return ToolError("Your AI usage quota is used up. Ask an administrator to raise it.");

                // Every first call gets a fresh id. It is replaced only when a valid approval is
                // presented.
                string callId = "mcp_" + Guid.NewGuid().ToString("N");
                var approval = await ReadApprovalAsync(settings, principal, parameters, dispatchKey, argumentsJson);
                if (approval.Declined)
                    return ToolError("The change was declined.");
                if (approval.Error != null)
                    return ToolError(approval.Error);
                // The approved call reuses the call id from the elicitation, so the executed call
                // and its earlier "approval-required" audit event share one ToolCallId.
                if (approval.ApprovedCallId != null)
                {
                    callId = approval.ApprovedCallId;
                    context.CurrentToolCall = new AgentToolCall
                    {
                        ToolCallId = callId,
                        FunctionName = dispatchKey,
                        FunctionArguments = argumentsJson,
                        ApprovalBy = context.McpPolicy.ApprovedBy,
                        ApprovalAt = DateTime.UtcNow
                    };
                }

                var clock = Stopwatch.StartNew();

                var functionCall = new FunctionCall { Name = dispatchKey, Arguments = argumentsJson };
                // A null return from the dispatcher is turned into an error result, so the code
                // below never sees a null result.
                ToolCallResult result = (await dispatcher.ExecuteFunction(functionCall, callId, isComplete: true, context))
                    ?? new ToolCallResult { Error = "The tool returned no result." };

                clock.Stop();

                // A tool that asks for approval is turned into an elicitation rather than a
                // failure; the retried call carries the signed approval.
                if (result.ApprovalRequired != null)
                {
                    // approval-required is also a durable boundary (the call is re-issued after
                    // the user accepts the elicitation), so it belongs in the audit trail too.
                    await AuditAsync(agent, principal, entry, callId, argumentsJson, "approval-required", clock.ElapsedMilliseconds);
                    // No cost is recorded for this path, and the result goes back without passing
                    // through HideExceptionDetails.
                    return CreateApprovalRequest(call, principal, settings, result.ApprovalRequired, dispatchKey, callId, argumentsJson);
                }

                // AI-backed tools report the tokens their own model calls made; they count against
                // the user's allowance like any other AI call.
                await RecordCostAsync(principal.UserName, result);

                // Any non-null Error, including one that HideExceptionDetails later rewrites, is
                // audited as "error".
                await AuditAsync(agent, principal, entry, callId, argumentsJson, result.Error == null ? "ok" : "error", clock.ElapsedMilliseconds);

                return MapResult(HideExceptionDetails(result, entry.FunctionName));
            }
        }

        /// <remarks>
        /// Validation runs against the call context with the tool's own configuration set, since
        /// the function reads its parameters from that context.
        /// </remarks>
        private static async Task<string> ValidateArgumentsAsync(McpPrincipal principal, IAgentFunction function, Ixrovik.Settings.AgentToolConfig toolItem, AgentFunctionCallContext context, string argumentsJson)
        {
            // This sets ToolItem on the shared call context, and that value is still set when the
            // tool executes.
            context.ToolItem = toolItem;

            var parameters = await McpGrantAccount.Start(principal, () => function.GetParametersAsync(context));
            var knownProperties = (parameters?.properties ?? new Dictionary<string, Ixrovik.Ai.Clients.GptFunctionParameter>())
                .ToDictionary(pair => pair.Key, pair => pair.Value?.type, StringComparer.OrdinalIgnoreCase);

            // Property names are matched case-insensitively against the schema, and unknown names
            // are left to the validator.
            var validation = ToolArgumentSchemaValidator.Validate(argumentsJson, parameters?.required, knownProperties);
            return validation.IsValid ? null : validation.Error;
        }

        private sealed class ApprovalReadResult
        {
            /// <summary>The approved call id, when a valid approval was presented.</summary>
            public string ApprovedCallId;
            public bool Declined;
            public string Error;
        }

        private async Task<ApprovalReadResult> ReadApprovalAsync(McpAccessSettings settings, McpPrincipal principal, JObject parameters, string dispatchKey, string argumentsJson)
        {
            var approval = new ApprovalReadResult();
            // A requestState that is missing, empty or not a string means no approval was
            // presented, and the call runs as a first call.
            string requestState = parameters?["requestState"]?.Type == JTokenType.String ? (string)parameters["requestState"] : null;
            if (string.IsNullOrEmpty(requestState))
                return approval;

            McpApprovalState state;
            string reason;
            var protector = new McpRequestStateProtector(settings.SigningSecret);
            if (!protector.TryUnprotect(requestState, DateTime.UtcNow, out state, out reason))
            {
                approval.Error = reason == "expired" ? "The approval request expired. Call the tool again." : "The approval request is not valid. Call the tool again.";
                return approval;
            }

            // The approval is bound to the grant, the user (case-insensitive), the exact dispatch
            // key and the canonical digest of the arguments. Changing any argument after approval
            // invalidates it.
            if (state.Kind != "tool" || state.GrantId != principal.GrantId
                || !string.Equals(state.UserName, principal.UserName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(state.ToolName, dispatchKey, StringComparison.Ordinal)
                || !string.Equals(state.ArgumentsDigest, CanonicalJson.Digest(argumentsJson), StringComparison.Ordinal))
            {
                approval.Error = "The approval does not match this call. Call the tool again.";
                return approval;
            }

            // The answer is looked up under the key built from the signed call id, not from
            // anything the client chose.
            string decision = McpRequestStateProtector.ReadDecision(parameters["inputResponses"] as JObject, ApprovalKey(state.CallId));
            if (decision == null)
            {
                approval.Error = "No approval answer was sent. Call the tool again.";
                return approval;
            }

            // Single use, server-side: the same signed approval cannot be replayed for a second call.
            var nonceHash = Ixrovik.Security.SignedTokenHelper.Sha256(state.Nonce);
            // The nonce is consumed before the decision is read, so a declined approval is also
            // used up and cannot be answered again.
            if (!await _store.TryConsumeApprovalNonceAsync(nonceHash, principal.GrantId, DateTimeOffset.FromUnixTimeSeconds(state.ExpiresUnix).UtcDateTime))
            {
                approval.Error = "This approval was already used. Call the tool again.";
                return approval;
            }

            // Any decision other than exactly "accept" is treated as a decline.
            if (decision != "accept")
            {
                approval.Declined = true;
                return approval;
            }

            // ApprovedCallId is set only after signature, binding, answer and single-use checks
            // have all passed.
            approval.ApprovedCallId = state.CallId;
            return approval;
        }

        private JObject CreateApprovalRequest(McpCallContext call, McpPrincipal principal, McpAccessSettings settings, ToolApprovalRequest approvalRequest, string dispatchKey, string callId, string argumentsJson)
        {
            var protector = new McpRequestStateProtector(settings.SigningSecret);
            // Without a signing secret, or without form elicitation support on the client, no
            // approval can be asked for, so the call fails instead of running unapproved.
            if (!protector.IsConfigured || !call.SupportsFormElicitation)
                return ToolError("This change needs your approval, but the client cannot ask for it (it does not support elicitation). Use a client with elicitation support, or allow changes without asking when you connect.");

            // The state is signed with the same values ReadApprovalAsync checks later: kind
            // "tool", grant, user, tool name, call id and argument digest.
            var state = McpRequestStateProtector.NewState(principal.GrantId, principal.UserName, "tool", DateTime.UtcNow);
            state.ToolName = dispatchKey;
            state.CallId = callId;
            state.ArgumentsDigest = CanonicalJson.Digest(argumentsJson);

            string summary = approvalRequest.Approval?.Summary;
            string message = "Allow \"" + (approvalRequest.DisplayName ?? dispatchKey) + "\"?"
                + (string.IsNullOrWhiteSpace(summary) ? string.Empty : "\n" + summary)
                + (string.IsNullOrWhiteSpace(approvalRequest.Approval?.RiskLevel) ? string.Empty : "\nRisk: " + approvalRequest.Approval.RiskLevel)
                + "\nArguments: " + Truncate(argumentsJson, 2000);

            return new JObject
            {
                ["resultType"] = "input_required",
                ["inputRequests"] = new JObject
                {
                    [ApprovalKey(callId)] = ApprovalElicitation(message)
                },
                ["requestState"] = protector.Protect(state)
            };
        }

        /// <summary>A form elicitation asking the user to approve a call.</summary>
        public static JObject ApprovalElicitation(string message)
        {
            return new JObject
            {
                ["method"] = "elicitation/create",
                ["params"] = new JObject
                {
                    ["mode"] = "form",
                    ["message"] = message,
                    ["requestedSchema"] = new JObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JObject
                        {
                            ["approve"] = new JObject
                            {
                                ["type"] = "boolean",
                                ["title"] = "Approve",
                                ["default"] = false
                            }
                        },
                        ["required"] = new JArray("approve")
                    }
                }
            };
        }

        public static string ApprovalKey(string callId)
        {
            return "approve:" + callId;
        }

        /// <summary>
        /// Error results from exceptions can hold the exception type, inner exceptions and stack
        /// traces (see AgentFunctions.ExecuteFunction), and MCP tool results go to external model
        /// contexts. Here only the correlation id crosses the boundary and the full error goes to
        /// the log.
        /// </summary>
        private ToolCallResult HideExceptionDetails(ToolCallResult result, string functionName)
        {
            // Only errors that start with "Error executing tool " are replaced. All other error
            // texts reach the client unchanged.
            if (result?.Error == null || !result.Error.StartsWith("Error executing tool ", StringComparison.Ordinal))
                return result;

            // The correlation id is the first 12 hex characters of a new Guid. It appears in both
            // the log line and the client message.
            string correlationId = Guid.NewGuid().ToString("N").Substring(0, 12);
            _traceLog.Warn<McpToolBridge>($"[MCP] Tool {functionName} failed (correlation {correlationId}): {result.Error}");
            return new ToolCallResult
            {
                Error = "The tool failed unexpectedly (correlation " + correlationId + "). An administrator can find the details in the server log."
            };
        }

        /// <summary>Quota kill switch before an AI-backed tool call.</summary>
        /// <remarks>
        /// Fail closed. An AI-backed tool may call models and generate images on the host, so the
        /// call is denied outright when the user's allowance is already used up -- or when the
        /// quota cannot be read at all. The signed-in user is the billing subject.
        /// </remarks>
        private async Task<bool> IsQuotaExceededAsync(string userName, string functionName)
        {
            try
            {
                // The image functions check the image quota first and then the cost quota, so
                // either one can deny them.
                if (functionName == "generate-image" || functionName == "edit-image")
                {
                    if (await _quotaService.ImagesQuotaExceeded(userName)) return true;
                }
                return await _quotaService.CostQuotaExceeded(userName);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<McpToolBridge>("[MCP] Quota check failed; refusing the AI tool call: " + ex.Message);
                // Any failure while reading the quota counts as exceeded, which denies the call.
                return true;
            }
        }

        /// <summary>Adds a tool's nested AI token usage to the user's quota ledger.</summary>
        private async Task RecordCostAsync(string userName, ToolCallResult result)
        {
            try
            {
                // Zero or negative token counts are not recorded. A failure to record is logged
                // and does not change the tool result.
                if (result.NestedModelTokens > 0)
                    await _quotaService.AddTokensAsync(userName, result.NestedModelTokens, 0m);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<McpToolBridge>("[MCP] Recording tool cost failed: " + ex.Message);
            }
        }

        private async Task AuditAsync(Agent agent, McpPrincipal principal, McpToolEntry entry, string callId, string argumentsJson, string status, long durationMs)
        {
            // Without an audit log or an agent, nothing is recorded and no error is raised.
            if (_auditLog == null || agent == null)
                return;

            try
            {
                await _auditLog.LogAsync(new AgentPersistentLogEvent
                {
                    AgentId = agent.Id,
                    UserId = principal.UserName,
                    ToolCallId = callId,
                    EventType = "mcp",
                    Stage = "tool-call",
                    Status = status,
                    Source = "Ixrovik.Mcp",
                    Summary = entry.FunctionName + " via " + principal.ClientName,
                    Payload = new { item = entry.ItemName, function = entry.FunctionName, argumentsDigest = CanonicalJson.Digest(argumentsJson), client = principal.ClientName },
                    DurationMs = (int)Math.Min(int.MaxValue, durationMs)
                });
            }
            catch (Exception ex)
            {
                // A failed audit write is only logged, so it never turns a finished tool call into
                // an error.
                _traceLog.Warn<McpToolBridge>("[MCP] Writing the audit event failed: " + ex.Message);
            }
        }
    }
}

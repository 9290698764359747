/*
 * Keeps one persisted agent per MCP grant and builds in-memory agents for the same grant. Both
 * carry a direct execution policy, derived from the principal's effective scopes and
 * ask-before-writes flag, which is written into the agent's context data. EnsureGrantAgentAsync
 * reuses the agent whose id the grant record holds, or creates one and records its id in
 * OAuthStore. It also updates both the locked grant record and the principal's grant copy, so
 * later code in the same request sees the agent. Callers must hold the grant's lock for this to
 * yield a single agent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Mcp.OAuth;
using Ixrovik.Models;

namespace Ixrovik.Mcp.Server
{
    /// <summary>
    /// Resolves and manages the agent backing an MCP grant.
    /// </summary>
    public class McpGrantAgentService
    {
        private readonly IAgentRepository _agentRepository;
        private readonly OAuthStore _store;
        private readonly ITraceLog _traceLog;

        public McpGrantAgentService(IAgentRepository agentRepository, OAuthStore store, ITraceLog traceLog)
        {
            this._agentRepository = agentRepository;
            this._store = store;
            this._traceLog = traceLog;
        }

        /// <summary>
        /// The grant's agent — created on first use,
        /// recreated when its record has disappeared.
        /// </summary>
        /// <remarks>
        /// The grant is passed in locked (see <see cref="McpGrantLock"/>): the
        /// first write of a grant would otherwise create one agent
        /// per overlapping request.
        /// </remarks>
        public async Task<Agent> EnsureGrantAgentAsync(McpPrincipal principal, OAuthGrantRecord lockedGrant)
        {
            if (lockedGrant == null)
            {
                throw new ArgumentNullException(nameof(lockedGrant));
            }

            var grant = lockedGrant;
            // A stored id whose agent the repository no longer returns falls through to creation,
            // and the new id replaces the stale one on the grant.
            if (grant.AgentId.HasValue)
            {
                var existing = await this._agentRepository.GetAgentAsync(grant.AgentId.Value);
                if (existing != null)
                {
                    // The principal holds its own grant record, so its agent id is refreshed too,
                    // keeping TransientAgent and later callers consistent.
                    principal.Grant.AgentId = existing.Id;
                    return existing;
                }
            }

            // With no read-only function names given, the policy gets an empty ordinal set.
            var policy = CreateDirectPolicy(principal, null);
            var context = new AgentContextData { AdditionalData = new Dictionary<string, object>() };
            policy.WriteTo(context);

            // A grant whose client name is "Desk" yields the agent "MCP: Desk"; a blank client
            // name gives "MCP: client". The mode comes from the same policy written into the
            // context, so the two agree.
            var agent = new Agent
            {
                Id = Guid.NewGuid(),
                Name = "MCP: " + (string.IsNullOrWhiteSpace(grant.ClientName) ? "client" : grant.ClientName),
                SessionId = Guid.NewGuid(),
                UserId = grant.UserName,
                UserDisplayName = grant.UserName,
                Mode = policy.EffectiveMode("autonomous"),
                VisibilityModeValue = AgentVisibilityMode.Private,
                Context = context
            };

            // If the repository returns null, the locally built agent and its generated id are
            // used and persisted on the grant.
            var created = await this._agentRepository.CreateAgentAsync(agent) ?? agent;
            await this._store.SetGrantAgentAsync(grant.GrantId, created.Id);
            grant.AgentId = created.Id;
            principal.Grant.AgentId = created.Id;
            this._traceLog.Info<McpGrantAgentService>($"[MCP] Created agent {created.Id} for grant {grant.GrantId} ({grant.ClientName}, {grant.UserName}).");
            return created;
        }

        /// <summary>
        /// An in-memory agent for the grant, carrying the direct execution policy.
        /// </summary>
        public static Agent TransientAgent(McpPrincipal principal)
        {
            // Nothing is stored. The id is the grant's agent id or Guid.Empty before one exists,
            // and the session id is always Guid.Empty.
            var policy = CreateDirectPolicy(principal, null);
            var context = new AgentContextData { AdditionalData = new Dictionary<string, object>() };
            policy.WriteTo(context);

            return new Agent
            {
                Id = principal.Grant.AgentId ?? Guid.Empty,
                Name = "MCP: " + principal.ClientName,
                SessionId = Guid.Empty,
                UserId = principal.UserName,
                UserDisplayName = principal.UserName,
                Mode = policy.EffectiveMode("autonomous"),
                VisibilityModeValue = AgentVisibilityMode.Private,
                Context = context
            };
        }

        public static McpExecutionPolicy CreateDirectPolicy(McpPrincipal principal, ISet<string> readOnlyFunctionNames)
        {
            // IsDirect and Headless are always set. Writes are allowed only when the effective
            // scopes contain exactly "ixrovik:write" under ordinal comparison.
            return new McpExecutionPolicy
            {
                GrantId = principal.GrantId,
                UserName = principal.UserName,
                ClientName = principal.ClientName,
                IsDirect = true,
                Headless = true,
                WriteAllowed = principal.HasScope("ixrovik:write"),
                RequireApprovalForWrites = principal.AskBeforeWrites,
                ReadOnlyFunctionNames = readOnlyFunctionNames ?? new HashSet<string>(StringComparer.Ordinal)
            };
        }
    }
}

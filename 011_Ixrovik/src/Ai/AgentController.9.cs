/*
 * Answers a diagnostics request for one agent with JSON. The data comes from the in-memory
 * AgentRunDiagnosticsStore snapshot, or from the chat service when no snapshot exists. The agent
 * must belong to the current user, and the reply carries the agent's name and a conversation hash.
 * Every failure path replies with Found = false rather than an error status.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Search;
using Ixrovik.Server;
using Ixrovik.Settings;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Ixrovik.Ai
{
    public partial class AgentController : BaseController
    {
        /// <summary>
        /// sessionId is optional, and when it is omitted the deliveries cover every session.
        /// </summary>
        public async Task<ActionResult> GetDiagnostics(Guid agentId, string sessionId = null)
        {
            // An empty Guid returns at once without any lookup, and it is the only not-found reply
            // that omits AgentId.
            if (agentId == Guid.Empty)
                return Json(new AgentRunDiagnosticsResponse { Found = false }, JsonRequestBehavior.AllowGet);

            try
            {
                AgentRunDiagnosticsSnapshot diagnostics;

                // First try the in-memory snapshot, regardless of whether ExecutionCoordinator
                // currently has an active execution.
                var snapshot = AgentRunDiagnosticsStore.Get(agentId);

                if (snapshot != null)
                    diagnostics = snapshot;
                else
                    diagnostics = await _chatService.GetDiagnosticsAsync(agentId).ConfigureAwait(false);

                // A null result from GetDiagnosticsAsync would throw here and land in the catch
                // block, which also answers Found = false.
                if (!diagnostics.Found)
                    return Json(new AgentRunDiagnosticsResponse { AgentId = agentId.ToString("D"), Found = false }, JsonRequestBehavior.AllowGet);

                DataContext data = GetService<DataContext>();

                // An agent that does not exist and one owned by another user produce the same
                // reply, so callers cannot tell them apart.
                var agent = await AgentStateReplayProvisioner.GetOwnedAgentAsync(data, agentId, CurrentUser.Name);

                if (agent == null)
                    return Json(new AgentRunDiagnosticsResponse { AgentId = agentId.ToString("D"), Found = false }, JsonRequestBehavior.AllowGet);

                AgentExecution execution = await _chatService.GetAgentExecutionAsync(agentId).ConfigureAwait(false);

                // If ParseSessionId yields a value, only deliveries whose SessionId matches are
                // kept, so three deliveries with one match give a list of one; otherwise the full
                // list is used.
                Guid? requestedSessionId = ParseSessionId(sessionId);
                // A null SessionDeliveries is treated as an empty list, so the filter never sees
                // null.
                var allDeliveries = diagnostics.SessionDeliveries ?? new List<AgentSessionDeliverySnapshot>();
                var deliveries = requestedSessionId.HasValue
                    ? allDeliveries.Where(x => x.SessionId == requestedSessionId.Value).ToList()
                    : allDeliveries;

                AgentMachineCapacityDiagnosticsResponse machineCapacity = null;

                string conversationJson = await ComputeDiagnosticsConversationHashAsync(agentId).ConfigureAwait(false);

                // Read queue state directly from the in-memory coordinator rather
                // than the stale snapshot copy.  Since the snapshot is cached by
                // SnapshotSourceSequence (conversation message count), changes to
                // the queue (reorder, add, remove) would be missed if only the
                // snapshot were consulted here.
                var queueDiagnosticsSnapshot = _chatService.GetQueueDiagnosticsSnapshot(agentId);
                // A null Items collection is treated as an empty list.
                var queuedPrompts = queueDiagnosticsSnapshot.Items ?? new List<QueuedPromptSnapshot>();

                var response = new AgentRunDiagnosticsResponse
                {
                    AgentId = diagnostics.AgentId.ToString("D"),
                    Found = true,
                    AgentName = agent?.Name,
                    ConversationHash = conversationJson,
                };

                // Only the success path and the catch path use CompressedJson, while the earlier
                // not-found returns use plain Json.
                return CompressedJson(response, JsonRequestBehavior.AllowGet);
            }
            catch (Exception exception)
            {
                // The whole exception, including its stack trace, is logged at Info level before
                // the not-found reply.
                _traceLog.Info<AgentController>($"GetDiagnostics failed for Agent {agentId}: {exception}");

                return CompressedJson(
                    new AgentRunDiagnosticsResponse
                    {
                        AgentId = agentId.ToString("D"),
                        Found = false
                    },
                    JsonRequestBehavior.AllowGet);
            }
        }
    }
}

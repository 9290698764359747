/*
 * Sends each agent command (run, stop, execution status, restart, resume) either to the local
 * orchestrator or, when clustering is configured, to the instance that owns the agent. Every
 * public method first falls back to local execution when clustering is off or the agent id is
 * empty. It then finds the owning instance and runs locally when there is no owner or the owner is
 * this instance. Remote calls go through PostAsync, which looks up a live route, signs the JSON
 * body and deserializes the reply. Only stop has a time limit; the other remote calls use no
 * cancellation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Cluster;
using Ixrovik.Models;
using Ixrovik.Users;

namespace Ixrovik.Agents
{
    public sealed class AgentExecutionRouter : IAgentExecutionService
    {
        /// <summary>
        /// One static client is shared by every router instance and every remote call.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        /// <summary>
        /// Limits how long a remote stop may take; the timeout message prints it with no decimals,
        /// as "15 s".
        /// </summary>
        internal static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(15);

        private readonly AgentOrchestrator _localExecutor;
        private readonly IAgentRepository _agentRepository;
        private readonly ClusterRuntime _runtime;
        private readonly IClusterRegistryStore _registryStore;
        private readonly ClusterInternalRequestSigner _signer;
        private readonly ITraceLog _traceLog;

        public AgentExecutionRouter(
            AgentOrchestrator localExecutor,
            IAgentRepository agentRepository,
            ClusterRuntime runtime,
            IClusterRegistryStore registryStore,
            ClusterInternalRequestSigner signer,
            ITraceLog traceLog)
        {
            _localExecutor = localExecutor;
            _agentRepository = agentRepository;
            _runtime = runtime;
            _registryStore = registryStore;
            _signer = signer;
            _traceLog = traceLog;
        }

        public async Task<RunAgentResponse> RunAgentAsync(RunAgentRequest request, CancellationToken cancellationToken = default)
        {
            // Fills a blank SubjectId by blocking on the ambient user directory, using UserId
            // itself when there is no directory or no entry. The request is changed in place, so a
            // remote instance also receives the filled value.
            if (request != null && string.IsNullOrWhiteSpace(request.SubjectId) && !string.IsNullOrWhiteSpace(request.UserId))
            {
                UserDirectoryEntry entry = AmbientUserDirectory.Current?.FindByNameAsync(request.UserId).GetAwaiter().GetResult();
                request.SubjectId = entry?.SubjectId ?? request.UserId;
            }
            if (!IsClusterEnabled() || request?.AgentId == Guid.Empty)
                return await _localExecutor.RunAgentAsync(request, cancellationToken);

            // Run asks the repository for the assignment, passing this instance's id, while the
            // other commands only read Agent.InstanceId. A blank result or this instance's id
            // means the agent runs here.
            string assignedInstanceId = await _agentRepository.EnsureAgentInstanceAssignmentAsync(request.AgentId, _runtime.Options.InstanceId);
            if (string.IsNullOrWhiteSpace(assignedInstanceId) || _runtime.IsCurrentInstance(assignedInstanceId))
                return await _localExecutor.RunAgentAsync(request, cancellationToken);

            // A null reply becomes a null response rather than an error.
            ClusterRunAgentResult result = await PostAsync<RunAgentRequest, ClusterRunAgentResult>(
                assignedInstanceId,
                "/ixrovik/internal/agents/run",
                request,
                cancellationToken);
            return result?.ToResponse();
        }

        public async Task<StopAgentResponse> StopAgentAsync(StopAgentRequest request)
        {
            if (!IsClusterEnabled() || request?.AgentId == Guid.Empty)
                return await _localExecutor.StopAgentAsync(request);

            // A missing agent or a blank InstanceId sends the stop to the local orchestrator.
            Agent agent = await _agentRepository.GetAgentAsync(request.AgentId, includeMessages: false, includeAssignedSkillIds: false);
            if (agent == null || string.IsNullOrWhiteSpace(agent.InstanceId) || _runtime.IsCurrentInstance(agent.InstanceId))
                return await _localExecutor.StopAgentAsync(request);

            // Only this timeout's token reaches the remote call; the caller cannot cancel a stop.
            using (CancellationTokenSource timeout = new CancellationTokenSource(StopTimeout))
            {
                try
                {
                    return await PostAsync<StopAgentRequest, StopAgentResponse>(
                        agent.InstanceId,
                        "/ixrovik/internal/agents/stop",
                        request,
                        timeout.Token);
                }
                catch (OperationCanceledException) when (timeout.IsCancellationRequested)
                {
                    // The when filter turns only this timeout's cancellation into a
                    // TimeoutException; failures from PostAsync, such as a dead instance or a
                    // non-success status, pass through unchanged.
                    throw new TimeoutException($"The stop of agent {request.AgentId} was not answered by instance '{agent.InstanceId}' within {StopTimeout.TotalSeconds:0} s.");
                }
            }
        }

        public AgentExecution GetAgentExecution(Guid agentId)
        {
            if (!IsClusterEnabled() || agentId == Guid.Empty)
                return _localExecutor.GetAgentExecution(agentId);

            // The method is synchronous, so both the repository lookup and the remote call block
            // with GetAwaiter().GetResult(), which rethrows the original exception rather than an
            // AggregateException.
            Agent agent = _agentRepository.GetAgentAsync(agentId, includeMessages: false, includeAssignedSkillIds: false).GetAwaiter().GetResult();
            if (agent == null || string.IsNullOrWhiteSpace(agent.InstanceId) || _runtime.IsCurrentInstance(agent.InstanceId))
                return _localExecutor.GetAgentExecution(agentId);

            // The bare agent Guid is serialized as the JSON body.
            ClusterAgentExecutionSnapshot snapshot = PostAsync<Guid, ClusterAgentExecutionSnapshot>(
                agent.InstanceId,
                "/ixrovik/internal/agents/execution-status",
                agentId,
                CancellationToken.None).GetAwaiter().GetResult();
            return snapshot?.ToExecution();
        }

        public async Task<RunAgentResponse> RestartAgentAsync(Guid agentId)
        {
            if (!IsClusterEnabled() || agentId == Guid.Empty)
                return await _localExecutor.RestartAgentAsync(agentId);

            Agent agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false, includeAssignedSkillIds: false);
            if (agent == null || string.IsNullOrWhiteSpace(agent.InstanceId) || _runtime.IsCurrentInstance(agent.InstanceId))
                return await _localExecutor.RestartAgentAsync(agentId);

            // The remote restart waits with no timeout.
            ClusterRunAgentResult result = await PostAsync<Guid, ClusterRunAgentResult>(
                agent.InstanceId,
                "/ixrovik/internal/agents/restart",
                agentId,
                CancellationToken.None);
            return result?.ToResponse();
        }

        public async Task<bool> ResumeAgentAsync(Guid agentId)
        {
            if (!IsClusterEnabled() || agentId == Guid.Empty)
                return await _localExecutor.ResumeAgentAsync(agentId);

            Agent agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: false, includeAssignedSkillIds: false);
            if (agent == null || string.IsNullOrWhiteSpace(agent.InstanceId) || _runtime.IsCurrentInstance(agent.InstanceId))
                return await _localExecutor.ResumeAgentAsync(agentId);

            ClusterResumeAgentResult result = await PostAsync<Guid, ClusterResumeAgentResult>(
                agent.InstanceId,
                "/ixrovik/internal/agents/resume",
                agentId,
                CancellationToken.None);
            // A null reply counts as not resumed.
            return result?.Resumed ?? false;
        }

        private bool IsClusterEnabled()
        {
            // Cluster routing needs configured options, a registry store and a signer; if any is
            // missing, every method runs locally.
            return _runtime?.Options?.IsConfigured == true && _registryStore != null && _signer != null;
        }

        private async Task<TResponse> PostAsync<TRequest, TResponse>(string instanceId, string path, TRequest request, CancellationToken cancellationToken)
        {
            // Returns a route only for an instance whose heartbeat falls within the configured
            // TTL; otherwise the command fails and is not run locally.
            ClusterInstanceRoute route = _registryStore.GetLiveInstance(instanceId, _runtime.Options.InstanceHeartbeatTtl);
            if (route == null)
                throw new InvalidOperationException($"Assigned instance '{instanceId}' is not live.");
            if (string.IsNullOrWhiteSpace(route.BaseUrl))
                throw new InvalidOperationException($"Assigned instance '{instanceId}' does not have Ixrovik.InternalBaseUrl configured.");

            string body = JsonConvert.SerializeObject(request);
            // Trailing slashes are trimmed from the base URL, so joining it with a path that
            // starts with "/" leaves a single slash.
            string url = route.BaseUrl.TrimEnd('/') + path;
            using (HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Post, url))
            {
                httpRequest.Content = new StringContent(body, Encoding.UTF8, "application/json");
                // The signer receives the method, the relative path and the exact body string
                // being sent, so the body must not change after signing. TryAddWithoutValidation
                // adds the headers without format checks.
                foreach (KeyValuePair<string, string> header in _signer.CreateHeaders("POST", path, body))
                    httpRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);

                using (HttpResponseMessage response = await HttpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false))
                {
                    // The body is read before the status check, so a failure log can include the
                    // remote error text.
                    string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        _traceLog.Warn($"[AgentExecutionRouter] Remote agent command {path} to {instanceId} failed with {(int)response.StatusCode}: {content}");
                        throw new InvalidOperationException($"Remote agent command failed with {(int)response.StatusCode}.");
                    }
                    // A successful reply is deserialized into the caller's type with no further
                    // checks.
                    return JsonConvert.DeserializeObject<TResponse>(content);
                }
            }
        }
    }
}

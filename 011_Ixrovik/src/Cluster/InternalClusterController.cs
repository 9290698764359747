/*
 * Receives signed internal calls from other cluster instances. Every action first reads the raw
 * request body and checks its signature, answering 401 on failure. It then deserializes the body,
 * hands it to the realtime router or the local agent orchestrator, and returns the result as JSON.
 * Run also checks that the asserted user may fully access the agent, answering 403 otherwise.
 * Identity checks use the ambient user directory when one is present and the content subject store
 * otherwise.
 */
using System;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using System.Web.SessionState;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Cluster
{
    /// <summary>
    /// With session state disabled, these requests neither read nor lock an ASP.NET session.
    /// </summary>
    [SessionState(SessionStateBehavior.Disabled)]
    public sealed class InternalClusterController : BaseController
    {
        private readonly IClusterRealtimeRouter _router;
        private readonly AgentOrchestrator _localAgentExecutor;
        private readonly ClusterInternalRequestSigner _signer;
        private readonly ITraceLog _traceLog;
        private readonly IAgentRepository _agentRepository;
        private readonly IAgentVisibilityService _agentVisibility;

        public InternalClusterController(
            IClusterRealtimeRouter router,
            AgentOrchestrator localAgentExecutor,
            ClusterInternalRequestSigner signer,
            ITraceLog traceLog,
            IAgentRepository agentRepository,
            IAgentVisibilityService agentVisibility)
        {
            _router = router;
            _localAgentExecutor = localAgentExecutor;
            _signer = signer;
            _traceLog = traceLog;
            _agentRepository = agentRepository;
            _agentVisibility = agentVisibility;
        }

        /// <summary>
        /// The base controller's request-header requirement is switched off; authentication rests
        /// on the signature verified inside each action.
        /// </summary>
        protected override bool RequireIxrovikRequestHeader
        {
            get { return false; }
        }

        [HttpPost]
        public async System.Threading.Tasks.Task<ActionResult> Deliver()
        {
            // The signature is checked over the exact body text before it is deserialized, so any
            // change to the body invalidates it.
            var body = await ReadBodyAsync();
            string error;
            if (!_signer.Verify(Request, body, out error))
            {
                _traceLog.Warn("[InternalClusterController] Rejected internal realtime delivery: " + error);
                return ErrorResult(HttpStatusCode.Unauthorized, "Unauthorized internal request");
            }

            // ValidateForDelivery runs before routing, and any exception it or deserialization
            // throws propagates out of the action.
            var envelope = JsonConvert.DeserializeObject<ClusterRealtimeEnvelope>(body);
            envelope.ValidateForDelivery();
            await _router.DeliverFromRemoteAsync(envelope);

            return JsonResult(new DeliveryResponseDto { Delivered = true });
        }

        [HttpPost]
        public async System.Threading.Tasks.Task<ActionResult> Run()
        {
            var body = await ReadAndVerifyBodyAsync();
            if (body == null)
                return ErrorResult(HttpStatusCode.Unauthorized, "Unauthorized internal request");

            var request = JsonConvert.DeserializeObject<RunAgentRequest>(body);
            // Signature verification alone does not establish the user named in the body, so
            // IsAuthorizedRunAsync checks that user against the agent before anything runs.
            if (!await IsAuthorizedRunAsync(request))
            {
                _traceLog.Warn($"[InternalClusterController] Rejected asserted agent identity '{request?.UserId}' for agent '{request?.AgentId}'.");
                return ErrorResult(HttpStatusCode.Forbidden, "Asserted subject is not authorized for this agent");
            }

            // Passing CancellationToken.None means the run is not cancelled through a token if the
            // caller disconnects.
            var response = await _localAgentExecutor.RunAgentAsync(request, System.Threading.CancellationToken.None);
            return JsonResult(ClusterRunAgentResult.From(response));
        }

        [HttpPost]
        public async System.Threading.Tasks.Task<ActionResult> Stop()
        {
            var body = await ReadAndVerifyBodyAsync();
            if (body == null)
                return ErrorResult(HttpStatusCode.Unauthorized, "Unauthorized internal request");

            var request = JsonConvert.DeserializeObject<StopAgentRequest>(body);
            var response = await _localAgentExecutor.StopAgentAsync(request);
            return JsonResult(response);
        }

        [HttpPost]
        public async System.Threading.Tasks.Task<ActionResult> Restart()
        {
            var body = await ReadAndVerifyBodyAsync();
            if (body == null)
                return ErrorResult(HttpStatusCode.Unauthorized, "Unauthorized internal request");

            // Restart, Resume and execution-status take a bare JSON-encoded GUID string as the
            // whole body rather than an object.
            var agentId = JsonConvert.DeserializeObject<Guid>(body);
            var response = await _localAgentExecutor.RestartAgentAsync(agentId);
            return JsonResult(ClusterRunAgentResult.From(response));
        }

        [HttpPost]
        public async System.Threading.Tasks.Task<ActionResult> Resume()
        {
            var body = await ReadAndVerifyBodyAsync();
            if (body == null)
                return ErrorResult(HttpStatusCode.Unauthorized, "Unauthorized internal request");

            var agentId = JsonConvert.DeserializeObject<Guid>(body);
            var resumed = await _localAgentExecutor.ResumeAgentAsync(agentId);
            return JsonResult(new ClusterResumeAgentResult { AgentId = agentId, Resumed = resumed });
        }

        [HttpPost]
        [ActionName("execution-status")]
        public async System.Threading.Tasks.Task<ActionResult> ExecutionStatus()
        {
            var body = await ReadAndVerifyBodyAsync();
            if (body == null)
                return ErrorResult(HttpStatusCode.Unauthorized, "Unauthorized internal request");

            var agentId = JsonConvert.DeserializeObject<Guid>(body);
            return JsonResult(ClusterAgentExecutionSnapshot.From(_localAgentExecutor.GetAgentExecution(agentId)));
        }

        /// <summary>
        /// Logs the reason and returns null instead of throwing when verification fails; callers
        /// treat null as 401. A verified empty body comes back as an empty string.
        /// </summary>
        private async System.Threading.Tasks.Task<string> ReadAndVerifyBodyAsync()
        {
            var body = await ReadBodyAsync();
            string error;
            if (!_signer.Verify(Request, body, out error))
            {
                _traceLog.Warn("[InternalClusterController] Rejected internal request: " + error);
                return null;
            }

            return body;
        }

        private async System.Threading.Tasks.Task<bool> IsAuthorizedRunAsync(RunAgentRequest request)
        {
            // A request missing its agent id or user name is refused before any lookup.
            if (request == null || request.AgentId == Guid.Empty || string.IsNullOrWhiteSpace(request.UserId))
            {
                return false;
            }
            var directory = AmbientUserDirectory.Current;
            var account = directory == null ? null : directory.FindByNameAsync(request.UserId).GetAwaiter().GetResult();
            // With a directory, the account must exist, be enabled and carry exactly the asserted
            // SubjectId under ordinal comparison. Without one, the user must exist as a content
            // subject and SubjectId must equal the user name, ignoring case.
            if (directory != null)
            {
                if (account == null || account.IsDisabled
                    || string.IsNullOrWhiteSpace(request.SubjectId)
                    || !string.Equals(account.SubjectId, request.SubjectId, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            else if (!ContentSubjects.ExistsAccount(request.UserId)
                || !string.Equals(request.SubjectId, request.UserId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Roles and the administrator flag come from the directory account when found, and
            // otherwise from the content subject description.
            var identity = ContentSubjects.DescribeAccount(request.UserId);
            var roles = account?.RoleNames ?? identity.RoleNames.ToArray();
            var isAdministrator = account?.IsAdministrator ?? identity.IsAdministrator;

            var agent = await _agentRepository.GetAgentAsync(request.AgentId, false, false);
            if (agent == null)
                return false;

            var access = await _agentVisibility.GetAccessLevelAsync(
                agent, request.UserId, roles, isAdministrator,
                subjectId: request.SubjectId);
            // Only FullAccess or higher permits a run; lower levels, like a missing agent, end in
            // 403.
            return access >= AgentAccessLevel.FullAccess;
        }



        private async System.Threading.Tasks.Task<string> ReadBodyAsync()
        {
            // The stream is rewound because earlier pipeline stages may already have read it.
            // Disposing the reader also closes the input stream, so each action reads it only
            // once.
            Request.InputStream.Position = 0;
            using (var reader = new System.IO.StreamReader(Request.InputStream))
            {
                return await reader.ReadToEndAsync();
            }
        }

        private sealed class DeliveryResponseDto
        {
            [JsonProperty("delivered")]
            public bool Delivered { get; set; }
        }
    }
}

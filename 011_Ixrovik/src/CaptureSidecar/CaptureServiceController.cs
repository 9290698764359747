using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Newtonsoft.Json;
using Ixrovik.DependencyInjection;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>
    /// The administrator's side of the capture service: the state of the paired and configured
    /// workers, minting a pairing code for a new sidecar, revoking a worker and choosing its update
    /// policy. The workers themselves speak to the worker API, not to this controller. Every
    /// action answers 404 when the host composes no capture service.
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class CaptureServiceController : BaseController
    {
        public const string UnavailableCode = "capture-service-unavailable";

        private readonly ITraceLog _traceLog;

        public CaptureServiceController(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        /// <summary>
        /// Resolved per request, so a host that composes no capture service still builds this
        /// controller.
        /// </summary>
        private static CaptureService Service =>
            ServiceLocator.ServiceProvider?.GetService(typeof(CaptureService)) as CaptureService;

        /// <summary>
        /// Whether any worker is configured, the sidecar build the server hands out, and each
        /// enrolled worker with what its last poll reported.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> Status()
        {
            if (!EnsureAdministrator())
                return new HttpUnauthorizedResult();
            var service = Service;
            if (service == null)
                return Unavailable();

            var workers = await service.Workers.ListAsync(CancellationToken.None).ConfigureAwait(false);
            var live = service.Workers.Liveness().ToDictionary(worker => worker.WorkerId);
            var manifest = service.Options.Manifest;
            return JsonResult(new CaptureServiceStatusAnswer
            {
                Configured = service.Workers.IsConfigured(),
                Version = manifest?.Version,
                Release = manifest?.IsRelease ?? false,
                Workers = CaptureWorkerAnswer.Of(workers, live)
            });
        }

        /// <summary>
        /// Mints a one-time pairing code; the sidecar redeems it for its own key within the code's
        /// lifetime. Unknown capability words are dropped, and none left means cms alone.
        /// </summary>
        [HttpPost]
        public ActionResult Pair(string[] capabilities)
        {
            if (!EnsureAdministrator())
                return new HttpUnauthorizedResult();
            var service = Service;
            if (service == null)
                return Unavailable();

            var (code, expiresUtc) = service.Workers.MintPairingCode(AmbientUser.UserName,
                capabilities ?? Array.Empty<string>());
            _traceLog.Info<CaptureServiceController>("Capture pairing code minted by " + AmbientUser.UserName + ".");
            return JsonResult(new CapturePairingCodeAnswer { Code = code, ExpiresUtc = expiresUtc });
        }

        /// <summary>
        /// Revokes a paired worker; its key stops authenticating at once.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Revoke(Guid workerId)
        {
            if (!EnsureAdministrator())
                return new HttpUnauthorizedResult();
            var service = Service;
            if (service == null)
                return Unavailable();
            if (workerId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "workerId is required");

            var revoked = await service.Workers.RevokeAsync(workerId, CancellationToken.None).ConfigureAwait(false);
            if (!revoked)
                return ErrorResult(HttpStatusCode.NotFound, "Worker not found");
            _traceLog.Info<CaptureServiceController>("Capture worker " + workerId + " revoked by " + AmbientUser.UserName + ".");
            return JsonResult(new CaptureWorkerChangedAnswer { WorkerId = workerId });
        }

        /// <summary>
        /// Sets how a paired worker updates itself. The configured worker keeps the policy of its
        /// connection string and answers 404 here.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UpdatePolicy(Guid workerId, string policy)
        {
            if (!EnsureAdministrator())
                return new HttpUnauthorizedResult();
            var service = Service;
            if (service == null)
                return Unavailable();
            if (workerId == Guid.Empty)
                return ErrorResult(HttpStatusCode.BadRequest, "workerId is required");
            if (!CaptureUpdatePolicy.IsKnown(policy))
                return ErrorResult(HttpStatusCode.BadRequest, "Unknown update policy");

            var updated = await service.Workers.SetUpdatePolicyAsync(workerId, policy, CancellationToken.None).ConfigureAwait(false);
            if (!updated)
                return ErrorResult(HttpStatusCode.NotFound, "Worker not found");
            return JsonResult(new CaptureWorkerChangedAnswer { WorkerId = workerId });
        }

        private ActionResult Unavailable()
        {
            return ErrorResult(HttpStatusCode.NotFound, "This host composes no capture service.", UnavailableCode);
        }
    }

    [PreserveNames]
    public sealed class CaptureServiceStatusAnswer
    {
        [JsonProperty("configured")]
        public bool Configured { get; set; }

        /// <summary>The sidecar build the server hands out.</summary>
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("release")]
        public bool Release { get; set; }

        [JsonProperty("workers")]
        public IReadOnlyList<CaptureWorkerAnswer> Workers { get; set; }
    }

    /// <summary>
    /// One worker as the administrator sees it; the key hash is never sent.
    /// </summary>
    [PreserveNames]
    public sealed class CaptureWorkerAnswer
    {
        [JsonProperty("workerId")]
        public Guid WorkerId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("configured")]
        public bool Configured { get; set; }

        [JsonProperty("createdUtc")]
        public DateTime? CreatedUtc { get; set; }

        [JsonProperty("createdBy")]
        public string CreatedBy { get; set; }

        [JsonProperty("revokedUtc")]
        public DateTime? RevokedUtc { get; set; }

        [JsonProperty("updatePolicy")]
        public string UpdatePolicy { get; set; }

        [JsonProperty("capabilities")]
        public IReadOnlyList<string> Capabilities { get; set; }

        /// <summary>Null until the worker has polled since the service started.</summary>
        [JsonProperty("lastPollUtc")]
        public DateTime? LastPollUtc { get; set; }

        [JsonProperty("sidecarVersion")]
        public string SidecarVersion { get; set; }

        [JsonProperty("problems")]
        public IReadOnlyList<string> Problems { get; set; }

        [JsonProperty("webRefusal")]
        public string WebRefusal { get; set; }

        /// <summary>
        /// The stored workers in their store order, followed by any live worker the store does not
        /// hold (the configured worker). A live worker's capabilities are the ones its last poll
        /// was granted.
        /// </summary>
        internal static IReadOnlyList<CaptureWorkerAnswer> Of(IReadOnlyList<CaptureWorker> workers,
            IReadOnlyDictionary<Guid, CaptureWorkerLiveness> live)
        {
            var answers = new List<CaptureWorkerAnswer>();
            var seen = new HashSet<Guid>();
            foreach (var worker in workers ?? Array.Empty<CaptureWorker>())
            {
                seen.Add(worker.WorkerId);
                live.TryGetValue(worker.WorkerId, out var liveness);
                answers.Add(new CaptureWorkerAnswer
                {
                    WorkerId = worker.WorkerId,
                    Name = worker.Name,
                    Configured = worker.Configured,
                    // The configured worker carries DateTime.MinValue, which means no creation
                    // time.
                    CreatedUtc = worker.CreatedUtc == DateTime.MinValue ? null : worker.CreatedUtc,
                    CreatedBy = worker.CreatedBy,
                    RevokedUtc = worker.RevokedUtc,
                    UpdatePolicy = worker.UpdatePolicy,
                    Capabilities = liveness?.Capabilities ?? worker.Capabilities,
                    LastPollUtc = liveness?.LastPollUtc,
                    SidecarVersion = liveness?.SidecarVersion,
                    Problems = liveness?.Report.Problems ?? Array.Empty<string>(),
                    WebRefusal = liveness?.WebRefusal
                });
            }
            foreach (var liveness in live.Values.Where(worker => !seen.Contains(worker.WorkerId)).OrderByDescending(worker => worker.LastPollUtc))
            {
                answers.Add(new CaptureWorkerAnswer
                {
                    WorkerId = liveness.WorkerId,
                    Name = liveness.Name,
                    Configured = true,
                    Capabilities = liveness.Capabilities,
                    LastPollUtc = liveness.LastPollUtc,
                    SidecarVersion = liveness.SidecarVersion,
                    Problems = liveness.Report.Problems,
                    WebRefusal = liveness.WebRefusal
                });
            }
            return answers;
        }
    }

    [PreserveNames]
    public sealed class CapturePairingCodeAnswer
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("expiresUtc")]
        public DateTime ExpiresUtc { get; set; }
    }

    [PreserveNames]
    public sealed class CaptureWorkerChangedAnswer
    {
        [JsonProperty("workerId")]
        public Guid WorkerId { get; set; }
    }
}

/*
 * Routes capture-worker requests without touching a transport. HandleAsync matches the trimmed
 * path and the method, then hands off to one handler, which usually checks the bearer key through
 * the service's worker registry, reads a size-bounded JSON body through the caller's readBody
 * delegate, and returns a status with a typed body. Pairing and the egress probe's GET are the
 * routes that take no bearer key. Polls record liveness, wait on the job queue and carry the
 * release manifest back, and completions hand results to the job queue. The egress probe takes two
 * steps: an authenticated POST opens a short-lived token and nonce held in memory, and one GET
 * with that token returns the nonce and uses the token up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>
    /// What a worker API handler answers with: a status and a small typed body the transport serialises.
    /// </summary>
    public sealed class CaptureApiAnswer
    {
        public CaptureApiAnswer(int status, object body)
        {
            Status = status;
            Body = body;
        }

        public int Status { get; }
        public object Body { get; }
        /// <summary>
        /// Serialised again on each read; a null Body gives the text "null".
        /// </summary>
        public string BodyJson => JsonConvert.SerializeObject(Body);

        /// <summary>
        /// Each error body pairs a short machine code, such as capture-bad-request, with a readable
        /// message.
        /// </summary>
        internal static CaptureApiAnswer Error(int status, string code, string message) =>
            new CaptureApiAnswer(status, new CaptureErrorAnswer { Error = code, Message = message });
    }

    /// <summary>
    /// The worker routes. Transport-free: this takes the path, the body and the request authority
    /// and answers JSON, so the transport lives elsewhere and a test drives it directly.
    /// </summary>
    public sealed class CaptureWorkerApi
    {
        /// <summary>Ordinary requests are tiny; this bounds the ones that are not completions.</summary>
        public const int MaxSmallBodyBytes = 16 * 1024;

        /// <summary>A completion carries screenshots, so it may be much larger.</summary>
        public const int MaxCompletionBytes = 24 * 1024 * 1024;

        /// <summary>Open probes are bounded so an unauthenticated caller cannot grow this without limit.</summary>
        private const int MaxOpenProbes = 256;
        /// <summary>
        /// A probe opened at time T is refused from T plus two minutes, and the next OpenProbeAsync
        /// sweeps it out.
        /// </summary>
        private static readonly TimeSpan ProbeLifetime = TimeSpan.FromMinutes(2);

        private readonly CaptureService _service;
        private readonly Func<DateTime> _utcNow;
        private readonly Func<byte[]> _bridgeScript;
        /// <summary>
        /// Keyed by probe token with ordinal comparison, so a token only matches exactly as issued,
        /// letter case included; concurrent requests add and remove entries without a lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, Probe> _probes =
            new ConcurrentDictionary<string, Probe>(StringComparer.Ordinal);

        /// <summary>
        /// <paramref name="bridgeScript"/> supplies the bridge the worker injects. The default
        /// reads the one the build embedded for this host; a test and a host without the editor package
        /// supply their own.
        /// </summary>
        public CaptureWorkerApi(CaptureService service, Func<DateTime> utcNow = null,
            Func<byte[]> bridgeScript = null)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            // When nothing is embedded the default yields null, which BridgeAsync answers with a
            // 404.
            _bridgeScript = bridgeScript ?? (() =>
                StaticApplicationZipFileProvider.TryReadEmbeddedBridge(out var script) ? script : null);
        }

        /// <summary>
        /// Handles one request. <paramref name="query"/> matters only for the egress probe's GET
        /// (token = …), which is a URL because its whole point is that it must not be a POST.
        /// </summary>
        public async Task<CaptureApiAnswer> HandleAsync(string method, string path, string authorization,
            string query, Func<int, CancellationToken, Task<string>> readBody, string requestAuthority,
            CancellationToken cancellationToken)
        {
            // Trailing slashes are dropped so ".../worker/poll/" matches ".../worker/poll"; a lone
            // "/" is kept, so the route is never empty.
            var route = path.Length > 1 ? path.TrimEnd('/') : path;
            var post = string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase);

            // Routes and methods both match case-insensitively.
            if (string.Equals(route, "/ixrovik/capture/pair", StringComparison.OrdinalIgnoreCase))
                return post
                    ? await PairAsync(readBody, cancellationToken).ConfigureAwait(false)
                    : MethodNotAllowed("POST");

            if (string.Equals(route, "/ixrovik/capture/worker/egress-probe", StringComparison.OrdinalIgnoreCase))
            {
                // GET is tested before POST here; any other method gets a 405 that names both.
                if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
                    return ReadProbe(QueryValue(query, "token"));
                return post ? await OpenProbeAsync(authorization, cancellationToken).ConfigureAwait(false) :
                    MethodNotAllowed("GET, POST");
            }

            if (string.Equals(route, "/ixrovik/capture/worker/poll", StringComparison.OrdinalIgnoreCase))
                return post ? await PollAsync(authorization, readBody, requestAuthority, cancellationToken).ConfigureAwait(false) :
                    MethodNotAllowed("POST");

            if (string.Equals(route, "/ixrovik/capture/worker/complete", StringComparison.OrdinalIgnoreCase))
                return post ? await CompleteAsync(authorization, readBody, cancellationToken).ConfigureAwait(false) :
                    MethodNotAllowed("POST");

            if (string.Equals(route, "/ixrovik/capture/worker/manifest", StringComparison.OrdinalIgnoreCase))
                return post ? await ManifestAsync(authorization, cancellationToken).ConfigureAwait(false) :
                    MethodNotAllowed("POST");

            if (string.Equals(route, "/ixrovik/capture/worker/bridge", StringComparison.OrdinalIgnoreCase))
                return post ? await BridgeAsync(authorization, cancellationToken).ConfigureAwait(false) :
                    MethodNotAllowed("POST");

            // An unknown path is a 404 whatever the method.
            return CaptureApiAnswer.Error(404, "capture-route-not-found", "No capture worker route has this path.");
        }

        private async Task<CaptureApiAnswer> PairAsync(Func<int, CancellationToken, Task<string>> readBody,
            CancellationToken cancellationToken)
        {
            // The byte limit is passed to the caller's readBody, which enforces it.
            var request = await ReadObjectAsync(readBody, MaxSmallBodyBytes, cancellationToken).ConfigureAwait(false);
            if (request == null)
                return CaptureApiAnswer.Error(400, "capture-bad-request", "The request is not a JSON object.");

            // The worker sends only the SHA-256 of its key, so the decoded hash must be exactly 32
            // bytes; bad base64url or another length is a 400.
            var keyHash = CaptureSecrets.FromBase64Url(request.Value<string>("keyHash"));
            if (keyHash == null || keyHash.Length != 32)
                return CaptureApiAnswer.Error(400, "capture-bad-request",
                    "keyHash must be the SHA-256 of the worker key, base64url.");

            // Code and name go on as sent, possibly null; the registry decides whether the code
            // still redeems.
            var worker = await _service.Workers.RedeemPairingCodeAsync(
                request.Value<string>("code"),
                keyHash,
                request.Value<string>("name"),
                cancellationToken).ConfigureAwait(false);

            if (worker == null)
                return CaptureApiAnswer.Error(403, "capture-pairing-refused",
                    "The pairing code is unknown, spent or expired. Create a new one under Settings > Capture service.");

            // The id is written in "D" form, with hyphens and no braces.
            return new CaptureApiAnswer(200, new CapturePairedAnswer
            {
                WorkerId = worker.WorkerId.ToString("D"),
                Name = worker.Name,
                Capabilities = worker.Capabilities,
                ProtocolVersion = 1
            });
        }

        private async Task<CaptureApiAnswer> PollAsync(string authorization,
            Func<int, CancellationToken, Task<string>> readBody, string requestAuthority,
            CancellationToken cancellationToken)
        {
            // The key is checked before the body is read, so an unknown key never costs a body
            // read.
            var worker = await _service.Workers.AuthenticateAsync(BearerOf(authorization), cancellationToken).ConfigureAwait(false);
            if (worker == null)
                return Unauthorized();

            // A missing or malformed body counts as an empty object: the poll is still recorded,
            // with protocol version 1 and no wait.
            var request = await ReadObjectAsync(readBody, MaxSmallBodyBytes, cancellationToken).ConfigureAwait(false)
                          ?? new JObject();

            // Capabilities stay null when the field is absent or not an array, unlike an empty
            // array; null entries are dropped.
            var capabilities = request["capabilities"] is JArray capArray
                ? capArray.Values<string>().Where(value => value != null).ToList()
                : null;

            // Records the poll, and what the worker reported having looked like.
            var liveness = _service.Workers.RecordPoll(worker, capabilities,
                request.Value<int?>("protocolVersion") ?? 1,
                request.Value<string>("version"),
                ReportOf(request["report"] as JObject));

            // Negative waits clamp to zero: waitMs -500 becomes 0, and 20000 becomes 20 seconds
            // before the job queue applies its own rules.
            var wait = TimeSpan.FromMilliseconds(Math.Max(0, request.Value<int?>("waitMs") ?? 0));
            var answer = await _service.Jobs.PollAsync(liveness, wait, cancellationToken, requestAuthority)
                .ConfigureAwait(false);

            // The build to install rides on the answer, in the same round trip.
            // A dev build serves none — a release build must not be talked into a development one.
            var manifest = _service.Options.Manifest;
            // For a dev manifest these answer fields stay unset.
            if (manifest.IsRelease)
            {
                answer.WantedVersion = manifest.Version;
                answer.SecurityMinimum = manifest.SecurityMinimum;
                answer.BrowserMaxAgeDays = manifest.BrowserMaxAgeDays;
            }

            // The refusal comes from the liveness just recorded, so it matches the version this
            // poll reported.
            answer.WebRefusal = liveness.WebRefusal;
            return new CaptureApiAnswer(200, answer);
        }

        /// <summary>
        /// Turns a poll's <c>report</c> object into one, clipping what is unbounded before it is stored.
        ///
        /// The timestamp is only ever read as a moment, never echoed back as the text the worker sent.
        /// </summary>
        internal static CaptureWorkerReport ReportOf(JObject report)
        {
            if (report == null)
                return null;

            DateTime? released = null;
            // Text without an offset is taken as UTC, and text with one is converted, so
            // "12:00+02:00" becomes 10:00 UTC; unparsable or missing text leaves null.
            if (DateTime.TryParse(report.Value<string>("browserReleasedUtc"),
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var parsedReleased))
                released = DateTime.SpecifyKind(parsedReleased, DateTimeKind.Utc);

            // The revision is cut to 400 characters by Clip, then to 64; a blank one becomes null.
            var revision = Clip(report.Value<string>("browserRevision"));
            return new CaptureWorkerReport
            {
                BrowserRevision = revision != null && revision.Length > 64 ? revision.Substring(0, 64) : revision,
                BrowserReleasedUtc = released,
                Problems = (report["problems"] as JArray)?.Values<string>()
                    ?.Select(problem => Clip(problem))
                    .Where(problem => problem != null)
                    .Take(CaptureWorkerReport.MaxProblems)
                    .ToList() ?? new List<string>(),
                WebOffReason = Clip(report.Value<string>("webOffReason"))
            };
        }

        private async Task<CaptureApiAnswer> ManifestAsync(string authorization, CancellationToken cancellationToken)
        {
            var worker = await _service.Workers.AuthenticateAsync(BearerOf(authorization), cancellationToken).ConfigureAwait(false);
            if (worker == null)
                return Unauthorized();

            var manifest = _service.Options.Manifest;
            // The manifest is sent even for a dev build; Release tells the worker whether it is
            // one.
            return new CaptureApiAnswer(200, new CaptureManifestAnswer
            {
                ProtocolVersion = 1,
                UpdatePolicy = worker.UpdatePolicy,
                Capabilities = worker.Capabilities,
                Release = manifest.IsRelease,
                Manifest = manifest
            });
        }

        private async Task<CaptureApiAnswer> CompleteAsync(string authorization,
            Func<int, CancellationToken, Task<string>> readBody, CancellationToken cancellationToken)
        {
            var worker = await _service.Workers.AuthenticateAsync(BearerOf(authorization), cancellationToken).ConfigureAwait(false);
            if (worker == null)
                return Unauthorized();

            // The larger completion limit applies only here, because the body holds screenshots.
            var request = await ReadObjectAsync(readBody, MaxCompletionBytes, cancellationToken).ConfigureAwait(false);
            if (request == null)
                return CaptureApiAnswer.Error(400, "capture-bad-request",
                    "The completion is not a JSON object, or is too large.");

            // The result is passed on as compact JSON text, absent or JSON null as null; missing
            // ids become empty strings, so the queue never gets null ids.
            var result = request["result"];
            // Any outcome other than Accepted or IdentityChanged is reported as "stale".
            var outcome = await _service.Jobs.CompleteAsync(
                    worker.WorkerId,
                    request.Value<string>("jobId") ?? string.Empty,
                    request.Value<string>("attemptId") ?? string.Empty,
                    result == null || result.Type == JTokenType.Null ? null : result.ToString(Formatting.None),
                    request.Value<string>("error"),
                    cancellationToken)
                .ConfigureAwait(false);

            // Stale and identity-changed are both 200 and both mean "discard".
            return new CaptureApiAnswer(200, new CaptureCompletionAnswer
            {
                Status = outcome == CaptureCompletion.Accepted ? "accepted" :
                    outcome == CaptureCompletion.IdentityChanged ? "capture-identity-changed" :
                    "stale"
            });
        }

        private async Task<CaptureApiAnswer> BridgeAsync(string authorization, CancellationToken cancellationToken)
        {
            if (await _service.Workers.AuthenticateAsync(BearerOf(authorization), cancellationToken).ConfigureAwait(false) == null)
                return Unauthorized();

            // The script is fetched again on each request, since nothing here caches it.
            var script = _bridgeScript();
            if (script == null || script.Length == 0)
                return CaptureApiAnswer.Error(404, "capture-bridge-unavailable",
                    "This host's build carries no editor bridge.");

            // The bytes are decoded as UTF-8 and returned as a JSON string.
            return new CaptureApiAnswer(200, new CaptureBridgeAnswer { Script = Encoding.UTF8.GetString(script) });
        }

        private async Task<CaptureApiAnswer> OpenProbeAsync(string authorization, CancellationToken cancellationToken)
        {
            if (await _service.Workers.AuthenticateAsync(BearerOf(authorization), cancellationToken).ConfigureAwait(false) == null)
                return Unauthorized();

            // Expired probes are swept before the count check, so they never take up any of the
            // 256 slots.
            var now = _utcNow();
            foreach (var expired in _probes.Where(pair => pair.Value.ExpiresUtc <= now).Select(pair => pair.Key).ToList())
                _probes.TryRemove(expired, out _);

            if (_probes.Count >= MaxOpenProbes)
                return CaptureApiAnswer.Error(429, "capture-probe-busy",
                    "Too many egress probes are open; try again in a minute.");

            // 18 random bytes make a 24-character base64url string with no padding; token and
            // nonce come from separate draws.
            var probe = CaptureSecrets.Base64Url(CaptureSecrets.RandomBytes(18));
            var nonce = CaptureSecrets.Base64Url(CaptureSecrets.RandomBytes(18));
            // A repeated token would simply replace the older entry.
            _probes[probe] = new Probe(nonce, now + ProbeLifetime);

            // Path tells the worker the exact GET to make from outside to prove its egress.
            return new CaptureApiAnswer(200, new CaptureProbeOpenedAnswer
            {
                Token = probe,
                Nonce = nonce,
                Path = "/ixrovik/capture/worker/egress-probe?token=" + probe
            });
        }

        private CaptureApiAnswer ReadProbe(string probe)
        {
            // TryRemove comes before the expiry test, so each token answers at most once and an
            // expired one is removed on the way out; the token is the only credential this GET
            // needs.
            if (string.IsNullOrEmpty(probe) || !_probes.TryRemove(probe, out var open) ||
                open.ExpiresUtc <= _utcNow())
                return CaptureApiAnswer.Error(404, "capture-probe-unknown",
                    "No open egress probe has this token.");

            return new CaptureApiAnswer(200, new CaptureProbeNonceAnswer { Nonce = open.Nonce });
        }

        private static CaptureApiAnswer Unauthorized() =>
            CaptureApiAnswer.Error(401, "capture-worker-refused",
                "The worker key is unknown or revoked.");

        private static CaptureApiAnswer MethodNotAllowed(string allowed) =>
            CaptureApiAnswer.Error(405, "capture-method-not-allowed",
                "This route takes " + allowed + ".");

        /// <summary>
        /// Only the Bearer scheme counts, in any letter case: "bearer abc " gives "abc", while a
        /// missing header or another scheme gives null.
        /// </summary>
        internal static string BearerOf(string authorization)
        {
            if (string.IsNullOrWhiteSpace(authorization))
                return null;

            var trimmed = authorization.Trim();
            return trimmed.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? trimmed.Substring("Bearer ".Length).Trim()
                : null;
        }

        /// <summary>
        /// Returns the first pair whose unescaped name matches exactly; pairs with no "=" or an
        /// empty name are skipped, and "+" is not turned into a space, so "token=a%2Bb" gives
        /// "a+b".
        /// </summary>
        private static string QueryValue(string query, string name)
        {
            if (string.IsNullOrEmpty(query))
                return null;

            foreach (var pair in query.TrimStart('?').Split('&'))
            {
                var split = pair.IndexOf('=');
                if (split > 0 &&
                    string.Equals(Uri.UnescapeDataString(pair.Substring(0, split)), name, StringComparison.Ordinal))
                    return Uri.UnescapeDataString(pair.Substring(split + 1));
            }

            return null;
        }

        /// <summary>
        /// Gives null for a blank body, for JSON that is not an object, or for unparsable text;
        /// exceptions from readBody itself pass through.
        /// </summary>
        private static async Task<JObject> ReadObjectAsync(Func<int, CancellationToken, Task<string>> readBody,
            int maxBytes, CancellationToken cancellationToken)
        {
            var text = await readBody(maxBytes, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(text))
                return null;

            try
            {
                // An array such as "[1]" parses, but the cast makes it null.
                return JToken.Parse(text) as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Blank text becomes null; text over 400 characters keeps its first 400.
        /// </summary>
        internal static string Clip(string value) =>
            string.IsNullOrWhiteSpace(value) ? null :
                value.Length <= CaptureWorkerReport.MaxProblemLength
                    ? value
                    : value.Substring(0, CaptureWorkerReport.MaxProblemLength);

        /// <summary>
        /// An open probe: the nonce the GET returns and the moment it stops answering.
        /// </summary>
        private sealed class Probe
        {
            public Probe(string nonce, DateTime expiresUtc)
            {
                Nonce = nonce;
                ExpiresUtc = expiresUtc;
            }

            public string Nonce { get; }
            public DateTime ExpiresUtc { get; }
        }
    }
}

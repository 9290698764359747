using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Ixrovik.PersonPreview;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>
    /// Mints and revokes the person-preview codes behind private and personalized captures. A job without a
    /// preview URL mints nothing.
    /// </summary>
    public sealed class PreviewCaptureCredentials : ICaptureAttemptCredentials
    {
        private readonly PreviewTicketService _previews;
        private readonly ILogger _logger;
        private readonly Func<DateTime> _utcNow;

        public PreviewCaptureCredentials(PreviewTicketService previews, ILogger logger, Func<DateTime> utcNow = null)
        {
            _previews = previews ?? throw new ArgumentNullException(nameof(previews));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public async Task<string> PrepareAsync(CaptureJob job, string attemptId, DateTime deadlineUtc, string requestAuthority, System.Threading.CancellationToken cancellationToken)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }
            if (string.IsNullOrWhiteSpace(job.PreviewUrl))
            {
                // An empty or blank preview URL is returned unchanged and no code is minted.
                return job.PreviewUrl;
            }

            var identity = job.Identity;
            // SubjectId and SecurityStamp are read with .Value, so a job with a preview URL must
            // carry both.
            var person = new PreviewPerson(identity.SubjectId.Value, identity.AccountName ?? identity.UserId,
                identity.SecurityStamp.Value);
            // Job and attempt ids must be 32-hex-digit N-format GUIDs; any other format throws
            // here.
            var binding = new PreviewCaptureBinding(Guid.ParseExact(job.JobId, "N"), Guid.ParseExact(attemptId, "N"));
            // The code lives until the attempt deadline; a deadline already past gives a zero or
            // negative lifetime.
            var lifetime = deadlineUtc - _utcNow();
            var result = await _previews.MintCaptureAsync(person, job.PreviewUrl, requestAuthority ?? string.Empty,
                binding, lifetime, cancellationToken).ConfigureAwait(false);
            if (result.Refusal != null)
            {
                // The worker must not fall back to the page without the code: that capture would be reported as
                // having succeeded.
                throw new InvalidOperationException("The capture's preview code was refused: " + result.Refusal.Code + ".");
            }
            // A result with no refusal and no code leaves the URL unchanged.
            return result.Code == null ? job.PreviewUrl : WithCode(job.PreviewUrl, result.Code);
        }

        public void Ended(CaptureJob job, string attemptId)
        {
            // Jobs whose id is not an N-format GUID are skipped quietly.
            if (job == null || !Guid.TryParseExact(job.JobId, "N", out var jobId))
            {
                return;
            }
            // Revocation is not awaited, so the response does not wait on the store or fail with it.
            _ = RevokeAsync(jobId);
        }

        private async Task RevokeAsync(Guid jobId)
        {
            try
            {
                await _previews.RevokeCaptureJobAsync(jobId, System.Threading.CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The failure is only logged; the codes still expire at the job deadline.
                _logger.LogWarning(ex, "[Capture] Revoking the preview codes and tickets of capture job {JobId} failed; they end at its deadline.", jobId);
            }
        }

        /// <summary>
        /// Places the code in the query string, replacing any earlier code and keeping the other parameters and
        /// any fragment.
        /// </summary>
        internal static string WithCode(string frameUrl, string code)
        {
            var fragment = frameUrl.IndexOf('#');
            var suffix = fragment < 0 ? string.Empty : frameUrl.Substring(fragment);
            var head = fragment < 0 ? frameUrl : frameUrl.Substring(0, fragment);
            var query = head.IndexOf('?');
            var root = query < 0 ? head : head.Substring(0, query);
            var parameters = new List<string>();
            foreach (var parameter in (query < 0 ? string.Empty : head.Substring(query + 1)).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // Parameter names are unescaped before comparing, so an encoded ixrovik_preview is
                // also replaced.
                if (!string.Equals(Uri.UnescapeDataString(parameter.Split('=')[0]), "ixrovik_preview", StringComparison.Ordinal))
                {
                    parameters.Add(parameter);
                }
            }
            // The new code is always added last. Example: "/p?a=1&ixrovik_preview=old#x" with code
            // "c" gives "/p?a=1&ixrovik_preview=c#x".
            parameters.Add("ixrovik_preview=" + Uri.EscapeDataString(code));
            return root + "?" + string.Join("&", parameters) + suffix;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>
    /// Authenticates capture sidecars, pairs new ones, and applies revocation without a service restart.
    /// </summary>
    public sealed class CaptureWorkerRegistry
    {
        /// <summary>
        /// The paired-worker count is trusted for this long before IsConfigured starts a background
        /// reread from the store.
        /// </summary>
        private static readonly TimeSpan PairedCountLifetime = TimeSpan.FromMinutes(1);

        private readonly ICaptureWorkerStore _store;
        private readonly CaptureServiceOptions _options;
        private readonly Func<DateTime> _utcNow;
        private readonly object _pairingLock = new object();
        private readonly Dictionary<string, PairingCode> _codes = new Dictionary<string, PairingCode>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<Guid, CaptureWorkerLiveness> _live = new ConcurrentDictionary<Guid, CaptureWorkerLiveness>();
        private readonly CaptureWorker _configured;
        private int _failedRedemptions;
        /// <summary>
        /// -1 means the count has not been read yet; IsConfigured treats it as no paired worker
        /// until the first refresh completes.
        /// </summary>
        private int _pairedCount = -1;
        /// <summary>
        /// Zero forces the next IsConfigured call to refresh, which is how revocation and pairing
        /// invalidate the cached count.
        /// </summary>
        private long _pairedCountReadTicks;
        /// <summary>
        /// 1 while a refresh is running, so concurrent callers start at most one store read.
        /// </summary>
        private int _pairedCountRefreshing;

        internal const int MaxFailedRedemptions = 10;

        public CaptureWorkerRegistry(ICaptureWorkerStore store, CaptureServiceOptions options, Func<DateTime> utcNow = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            if (!string.IsNullOrWhiteSpace(options.ConfiguredWorkerKey))
            {
                var hash = CaptureSecrets.Sha256(options.ConfiguredWorkerKey.Trim());
                // The configured worker's id is the first 16 bytes of its key hash, so it stays
                // the same across restarts for the same key.
                var id = new Guid(hash.Take(16).ToArray());
                _configured = new CaptureWorker(id, "configured", hash, DateTime.MinValue, null,
                    options.ConfiguredWorkerCapabilities.Where(CaptureJobKinds.IsKnown).Distinct().ToArray(), null, true,
                    options.ConfiguredWorkerUpdatePolicy);
            }
        }

        /// <summary>
        /// Returns the worker whose one-way hash matches the presented key, without exposing whether a key exists.
        /// </summary>
        public async Task<CaptureWorker> AuthenticateAsync(string presentedKey, CancellationToken cancellationToken)
        {
            // Keys without the expected prefix are refused before hashing or any store lookup.
            if (string.IsNullOrWhiteSpace(presentedKey) || !presentedKey.StartsWith("pcs1_", StringComparison.Ordinal))
            {
                return null;
            }
            var hash = CaptureSecrets.Sha256(presentedKey.Trim());
            // The configured key is compared in fixed time and never reaches the store.
            if (_configured != null && CaptureSecrets.FixedTimeEquals(hash, _configured.KeyHash))
            {
                return _configured;
            }
            var worker = await _store.FindByKeyHashAsync(hash, cancellationToken).ConfigureAwait(false);
            // The hash is compared again after the lookup, and revoked workers are refused, so any
            // store hit is checked locally too.
            return worker != null && worker.RevokedUtc == null && CaptureSecrets.FixedTimeEquals(hash, worker.KeyHash)
                ? worker
                : null;
        }

        /// <summary>
        /// Records the liveness implied by an authenticated poll, keeping only the offered capabilities the worker
        /// advertised and withholding the public-web kind when the manifest refuses it for the sidecar's version.
        /// </summary>
        public CaptureWorkerLiveness RecordPoll(CaptureWorker worker, IEnumerable<string> offered, int protocolVersion, string sidecarVersion, CaptureWorkerReport report = null)
        {
            var advertised = new HashSet<string>(worker.Capabilities, StringComparer.Ordinal);
            // Offered kinds are narrowed to those the worker was paired with; with no offer, all
            // paired kinds count.
            var capabilities = (offered ?? worker.Capabilities).Where(advertised.Contains).Distinct().ToArray();
            var distinguishingRefusal = capabilities.Contains("public-web")
                ? _options.Manifest.WebRefusal(sidecarVersion)
                : null;
            if (distinguishingRefusal != null)
            {
                // A refused public-web kind is dropped, but the refusal stays on the liveness
                // record so it can be reported.
                capabilities = capabilities.Where(kind => kind != "public-web").ToArray();
            }
            var liveness = new CaptureWorkerLiveness(worker.WorkerId, worker.Name, capabilities, protocolVersion,
                sidecarVersion, _utcNow(), report, distinguishingRefusal);
            // Only the latest poll per worker is kept; later polls overwrite earlier ones.
            _live[worker.WorkerId] = liveness;
            return liveness;
        }

        /// <summary>
        /// Whether any worker recently advertised a capability, so scheduling one of its kinds will not merely queue it.
        /// </summary>
        public bool HasLiveWorker(string kind)
        {
            var since = _utcNow() - _options.LiveWindow;
            return _live.Values.Any(w => w.LastPollUtc >= since && w.Capabilities.Contains(kind));
        }

        /// <summary>
        /// Whether any worker exists at all: a configured key, a recent poll, or a paired worker that is not revoked.
        ///
        /// The paired count is cached for a minute and refreshed in the background. Pairing through this registry
        /// raises it immediately, and revocation through it forces the next call to refresh it.
        /// </summary>
        public bool IsConfigured()
        {
            if (_configured != null || !_live.IsEmpty)
            {
                return true;
            }
            var now = _utcNow();
            // The store is never awaited here; this call returns the cached count and at most
            // starts a refresh.
            if (now.Ticks - Interlocked.Read(ref _pairedCountReadTicks) > PairedCountLifetime.Ticks)
            {
                _ = RefreshPairedCountAsync();
            }
            // Until the first refresh completes, an unconfigured registry reports false even if
            // paired workers exist.
            return Volatile.Read(ref _pairedCount) > 0;
        }

        private async Task RefreshPairedCountAsync()
        {
            // Exchange both claims the refresh flag and tests it, so only the caller that sees 0
            // proceeds.
            if (Interlocked.Exchange(ref _pairedCountRefreshing, 1) == 1)
            {
                return;
            }
            try
            {
                var workers = await _store.ListAsync(CancellationToken.None).ConfigureAwait(false);
                // Only unrevoked workers count toward being configured.
                Volatile.Write(ref _pairedCount, workers.Count(worker => worker.RevokedUtc == null));
                Interlocked.Exchange(ref _pairedCountReadTicks, _utcNow().Ticks);
            }
            catch (Exception)
            {
            }
            finally
            {
                Interlocked.Exchange(ref _pairedCountRefreshing, 0);
            }
        }

        internal Task RefreshConfigurationAsync()
        {
            return RefreshPairedCountAsync();
        }

        /// <summary>
        /// The most recent liveness per worker.
        /// </summary>
        public IReadOnlyList<CaptureWorkerLiveness> Liveness()
        {
            return _live.Values.OrderByDescending(w => w.LastPollUtc).ToList();
        }

        public Task<IReadOnlyList<CaptureWorker>> ListAsync(CancellationToken cancellationToken)
        {
            return _store.ListAsync(cancellationToken);
        }

        public Task<bool> SetUpdatePolicyAsync(Guid workerId, string policy, CancellationToken cancellationToken)
        {
            if (!CaptureUpdatePolicy.IsKnown(policy))
            {
                throw new ArgumentException("Unknown update policy '" + policy + "'.", nameof(policy));
            }
            // The configured worker has no stored policy to update.
            if (_configured != null && _configured.WorkerId == workerId)
            {
                return Task.FromResult(false);
            }
            return _store.SetUpdatePolicyAsync(workerId, policy, cancellationToken);
        }

        public async Task<bool> RevokeAsync(Guid workerId, CancellationToken cancellationToken)
        {
            var updated = await _store.RevokeAsync(workerId, cancellationToken).ConfigureAwait(false);
            // The worker leaves liveness at once, so HasLiveWorker stops counting it without
            // waiting for the live window.
            _live.TryRemove(workerId, out _);
            // Resetting the timestamp makes the next IsConfigured refresh the count instead of
            // keeping a stale positive value.
            Interlocked.Exchange(ref _pairedCountReadTicks, 0);
            return updated;
        }

        /// <summary>
        /// Mints a one-time pairing code the sidecar redeems for its own retained key.
        /// </summary>
        public (string code, DateTime expiresUtc) MintPairingCode(string createdBy, IEnumerable<string> capabilities)
        {
            var code = CaptureSecrets.NewPairingCode();
            var expires = _utcNow() + _options.PairingCodeLifetime;
            var offered = capabilities.Where(CaptureJobKinds.IsKnown).Distinct().ToArray();
            lock (_pairingLock)
            {
                PurgeExpiredCodes();
                // Codes are held only as the hash of their normalized form, so a match does not
                // depend on formatting that normalization removes.
                _codes[CaptureSecrets.Base64Url(CaptureSecrets.Sha256(CaptureSecrets.NormalizePairingCode(code)))] =
                    new PairingCode(expires, createdBy, offered.Length == 0 ? new[] { "cms" } : offered);
            }
            return (code, expires);
        }

        /// <summary>
        /// Redeems a pairing code by registering the hash the sidecar generated for itself. The code value never
        /// reaches durable storage.
        /// </summary>
        public async Task<CaptureWorker> RedeemPairingCodeAsync(string code, byte[] keyHash, string name, CancellationToken cancellationToken)
        {
            // Only a 32-byte hash (the SHA-256 size) is accepted as the sidecar's key hash.
            if (keyHash == null || keyHash.Length != 32)
            {
                return null;
            }
            PairingCode redeemed;
            lock (_pairingLock)
            {
                PurgeExpiredCodes();
                var key = CaptureSecrets.Base64Url(CaptureSecrets.Sha256(CaptureSecrets.NormalizePairingCode(code)));
                if (!_codes.TryGetValue(key, out redeemed))
                {
                    // A guessable short code is the weakest credential here, so sustained failure discards every
                    // outstanding code.
                    if (++_failedRedemptions >= MaxFailedRedemptions)
                    {
                        _codes.Clear();
                        _failedRedemptions = 0;
                    }
                    return null;                                                // Unknown, used or expired: no oracle.
                }
                // The code is removed while the lock is held, before the store write, so two
                // concurrent redemptions cannot both succeed.
                _codes.Remove(key);
            }
            var trimmed = string.IsNullOrWhiteSpace(name) ? "capture sidecar" : name.Trim();
            // Names are capped at 200 characters before storage.
            if (trimmed.Length > 200)
            {
                trimmed = trimmed.Substring(0, 200);
            }
            var worker = await _store.AddAsync(trimmed, keyHash, redeemed.CreatedBy, redeemed.Capabilities, cancellationToken).ConfigureAwait(false);
            // Pairing raises the count at once; Max handles the unread -1 state, so -1 becomes 1
            // rather than 0.
            Interlocked.Exchange(ref _pairedCount, Math.Max(1, Volatile.Read(ref _pairedCount) + 1));
            // Zero also schedules a reread, replacing the estimate with the stored count.
            Interlocked.Exchange(ref _pairedCountReadTicks, 0);
            return worker;
        }

        private void PurgeExpiredCodes()
        {
            var now = _utcNow();
            foreach (var expired in _codes.Where(c => c.Value.ExpiresUtc <= now).Select(c => c.Key).ToList())
            {
                _codes.Remove(expired);
            }
        }

        private sealed class PairingCode
        {
            public PairingCode(DateTime expiresUtc, string createdBy, IReadOnlyList<string> capabilities)
            {
                ExpiresUtc = expiresUtc;
                CreatedBy = createdBy;
                Capabilities = capabilities;
            }

            public DateTime ExpiresUtc { get; }

            public string CreatedBy { get; }

            public IReadOnlyList<string> Capabilities { get; }
        }
    }
}

/*
 * Signs outgoing internal cluster requests and verifies incoming ones with HMAC-SHA256 over a
 * newline-joined canonical string. CreateHeaders builds that string from the method, path, a
 * timestamp, a nonce and the body hash, signs it with the runtime's SigningSecret, and returns the
 * signature headers. Verify rebuilds the same string from the received request and recomputes the
 * signature with the sending instance's PublicSigningKey. It finds that instance through a
 * per-signer cache of registry lookups, and records each accepted nonce in the registry store so
 * repeats are rejected. Nonce cleanup is throttled by a static timestamp shared by every signer in
 * the process.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Collections.Concurrent;

namespace Ixrovik.Cluster
{
    public sealed class ClusterInternalRequestSigner
    {
        public const string SourceInstanceHeader = "X-Ixrovik-Source-Instance";
        public const string KeyIdHeader = "X-Ixrovik-Key-Id";
        public const string TimestampHeader = "X-Ixrovik-Timestamp";
        public const string NonceHeader = "X-Ixrovik-Nonce";
        public const string BodyHashHeader = "X-Ixrovik-Body-Sha256";
        public const string SignatureHeader = "X-Ixrovik-Signature";
        /// <summary>
        /// Verify rejects timestamps more than 120 seconds ahead of or behind the local UTC clock.
        /// </summary>
        private static readonly TimeSpan AllowedClockSkew = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan ReplayNonceCleanupInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Ticks of the last nonce cleanup. It is static, so all signers share one throttle, and
        /// zero means no cleanup has run yet.
        /// </summary>
        private static long _lastReplayNonceCleanupTicks;
        /// <summary>
        /// Once the cache holds this many entries, RefreshInstance stops storing lookups that found
        /// no instance, but it still stores lookups that did.
        /// </summary>
        private const int InstanceCacheMaxEntries = 256;
        private readonly ClusterRuntime _runtime;
        private readonly IClusterRegistryStore _registryStore;
        /// <summary>
        /// Lookup counter for SweepInstanceCacheIfNeeded, which sweeps on every 128th lookup.
        /// </summary>
        private long _instanceCacheLookups;
        private readonly ConcurrentDictionary<string, InstanceCacheEntry> _instanceCache =
            new ConcurrentDictionary<string, InstanceCacheEntry>(StringComparer.OrdinalIgnoreCase);

        public ClusterInternalRequestSigner(ClusterRuntime runtime, IClusterRegistryStore registryStore)
        {
            _runtime = runtime;
            _registryStore = registryStore;
        }

        /// <summary>
        /// The timestamp uses the round-trip "O" format that Verify parses back, and the nonce is a
        /// 32-character hex GUID. The body given here must match the body actually sent, because
        /// the receiver hashes what it receives.
        /// </summary>
        public IDictionary<string, string> CreateHeaders(string method, string pathAndQuery, string body)
        {
            var timestamp = DateTime.UtcNow.ToString("O");
            var nonce = Guid.NewGuid().ToString("N");
            var bodyHash = ComputeBodyHash(body);
            var canonical = BuildCanonicalString(method, pathAndQuery, timestamp, nonce, bodyHash);
            var signature = ComputeSignature(_runtime.SigningSecret, canonical);

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { SourceInstanceHeader, _runtime.Options.InstanceId },
                { KeyIdHeader, _runtime.SigningKeyId },
                { TimestampHeader, timestamp },
                { NonceHeader, nonce },
                { BodyHashHeader, bodyHash },
                { SignatureHeader, signature }
            };
        }

        /// <summary>
        /// The first failing check sets error to a short code and returns false. Header, clock and
        /// body-hash checks come before any registry access. The nonce is registered only after the
        /// signature matches, so rejected requests never use up a nonce.
        /// </summary>
        public bool Verify(HttpRequestBase request, string body, out string error)
        {
            error = null;
            var sourceInstanceId = request.Headers[SourceInstanceHeader];
            var keyId = request.Headers[KeyIdHeader];
            var timestampText = request.Headers[TimestampHeader];
            var nonce = request.Headers[NonceHeader];
            var bodyHash = request.Headers[BodyHashHeader];
            var signature = request.Headers[SignatureHeader];

            if (string.IsNullOrWhiteSpace(sourceInstanceId) ||
                string.IsNullOrWhiteSpace(keyId) ||
                string.IsNullOrWhiteSpace(timestampText) ||
                string.IsNullOrWhiteSpace(nonce) ||
                string.IsNullOrWhiteSpace(bodyHash) ||
                string.IsNullOrWhiteSpace(signature))
            {
                error = "missing-signature-headers";
                return false;
            }

            DateTime timestamp;
            // AdjustToUniversal returns the parsed value in UTC, so the skew comparison against
            // DateTime.UtcNow is consistent.
            if (!DateTime.TryParse(timestampText, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out timestamp))
            {
                error = "invalid-timestamp";
                return false;
            }
            if (Math.Abs((DateTime.UtcNow - timestamp).TotalSeconds) > AllowedClockSkew.TotalSeconds)
            {
                error = "stale-timestamp";
                return false;
            }

            if (!FixedTimeEquals(ComputeBodyHash(body), bodyHash))
            {
                error = "body-hash-mismatch";
                return false;
            }

            ClusterInstanceRoute sourceInstance;
            // A cached null, meaning the instance was not found, still counts as a hit and is not
            // refreshed here. The instance therefore stays unknown until its cache entry expires.
            if (!TryGetCachedInstance(sourceInstanceId, out sourceInstance))
            {
                sourceInstance = RefreshInstance(sourceInstanceId);
            }
            else if (sourceInstance != null && !string.Equals(sourceInstance.SigningKeyId, keyId, StringComparison.Ordinal))
            {
                sourceInstance = RefreshInstance(sourceInstanceId);
            }
            if (sourceInstance == null || !string.Equals(sourceInstance.SigningKeyId, keyId, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(sourceInstance.PublicSigningKey))
            {
                error = "unknown-signing-key";
                return false;
            }

            // Uses the raw timestamp header text rather than the parsed DateTime, so the canonical
            // string matches the sender's character for character.
            var canonical = BuildCanonicalString(request.HttpMethod, request.Url.PathAndQuery, timestampText, nonce, bodyHash);
            if (!FixedTimeEquals(ComputeSignature(sourceInstance.PublicSigningKey, canonical), signature))
            {
                error = "signature-mismatch";
                return false;
            }

            // The store returns false when it already holds this nonce for this source and key, so
            // each signed request is accepted once.
            if (!_registryStore.TryRegisterReplayNonce(sourceInstanceId, keyId, nonce, timestamp))
            {
                error = "replayed-nonce";
                return false;
            }

            CleanupReplayNoncesIfDue();
            return true;
        }

        /// <summary>
        /// The sweep runs before the lookup. An expired entry reports a miss but stays in the
        /// dictionary until a sweep or an overwrite removes it.
        /// </summary>
        private bool TryGetCachedInstance(string instanceId, out ClusterInstanceRoute value)
        {
            var nowUtc = DateTime.UtcNow;
            SweepInstanceCacheIfNeeded(nowUtc);
            InstanceCacheEntry cached;
            if (_instanceCache.TryGetValue(instanceId, out cached) && cached.ExpiresUtc > nowUtc)
            {
                value = cached.Value;
                return true;
            }
            value = null;
            return false;
        }

        private ClusterInstanceRoute RefreshInstance(string instanceId)
        {
            var nowUtc = DateTime.UtcNow;
            var instance = _registryStore.GetLiveInstance(instanceId, _runtime.Options.InstanceHeartbeatTtl);
            // With 256 entries cached, a lookup for an unknown id returns null without caching it,
            // so every later request from that id queries the registry again.
            if (instance != null || _instanceCache.Count < InstanceCacheMaxEntries)
            {
                _instanceCache[instanceId] = new InstanceCacheEntry
                {
                    Value = instance,
                    ExpiresUtc = nowUtc.Add(_runtime.Options.InstanceCacheTtl)
                };
            }
            return instance;
        }

        private void SweepInstanceCacheIfNeeded(DateTime now)
        {
            // Masking with 127 gives zero only when the counter is a multiple of 128, for example
            // at lookups 128 and 256.
            if ((Interlocked.Increment(ref _instanceCacheLookups) & 127L) != 0L)
            {
                return;
            }

            // Enumerating a ConcurrentDictionary allows changes during iteration, so removing
            // entries inside the loop is permitted.
            foreach (var entry in _instanceCache)
            {
                if (entry.Value.ExpiresUtc <= now)
                {
                    InstanceCacheEntry removed;
                    _instanceCache.TryRemove(entry.Key, out removed);
                }
            }
        }

        private void CleanupReplayNoncesIfDue()
        {
            var nowTicks = DateTime.UtcNow.Ticks;
            var previousTicks = Interlocked.Read(ref _lastReplayNonceCleanupTicks);
            // Skips if less than one minute has passed since the last cleanup. A zero value always
            // proceeds.
            if (previousTicks != 0L && (nowTicks - previousTicks) < ReplayNonceCleanupInterval.Ticks)
            {
                return;
            }
            // Only the thread whose compare-exchange succeeds runs the cleanup. Other threads that
            // read the same previous value return here.
            if (Interlocked.CompareExchange(ref _lastReplayNonceCleanupTicks, nowTicks, previousTicks) !=
                previousTicks)
            {
                return;
            }
            // Passes a cutoff ten minutes before now, which is well beyond the two-minute skew
            // window.
            _registryStore.CleanupReplayNonces(new DateTime(nowTicks, DateTimeKind.Utc).Subtract(TimeSpan.FromMinutes(10)));
        }

        private sealed class InstanceCacheEntry
        {
            public ClusterInstanceRoute Value { get; set; }
            public DateTime ExpiresUtc { get; set; }
        }

        /// <summary>
        /// The method is uppercased, so "post" and "POST" sign the same, and nulls become empty
        /// strings. For example, POST to /a?b=1 produces "POST\n/a?b=1\n" followed by the
        /// timestamp, nonce and hash on their own lines.
        /// </summary>
        private static string BuildCanonicalString(string method, string pathAndQuery, string timestamp, string nonce, string bodyHash)
        {
            return string.Join(
                "\n",
                (method ?? string.Empty).ToUpperInvariant(),
                pathAndQuery ?? string.Empty,
                timestamp ?? string.Empty,
                nonce ?? string.Empty,
                bodyHash ?? string.Empty);
        }

        private static string ComputeBodyHash(string body)
        {
            using (var sha = SHA256.Create())
            {
                // A null body hashes the same as an empty body.
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(body ?? string.Empty)));
            }
        }

        private static string ComputeSignature(string key, string canonical)
        {
            // The key must be base64 text. Otherwise Convert.FromBase64String throws
            // FormatException, which propagates out of CreateHeaders or Verify.
            using (var mac = new HMACSHA256(Convert.FromBase64String(key)))
            {
                return Convert.ToBase64String(mac.ComputeHash(Encoding.UTF8.GetBytes(canonical ?? string.Empty)));
            }
        }

        /// <summary>
        /// Walks the longer byte length, padding the shorter side with zero, and folds the length
        /// difference into the result. Timing therefore depends on length, not on where the strings
        /// first differ. For "ab" against "a", 2 XOR 1 is 3, so the result is false.
        /// </summary>
        private static bool FixedTimeEquals(string left, string right)
        {
            var leftBytes = Encoding.UTF8.GetBytes(left ?? string.Empty);
            var rightBytes = Encoding.UTF8.GetBytes(right ?? string.Empty);
            var result = leftBytes.Length ^ rightBytes.Length;
            var max = Math.Max(leftBytes.Length, rightBytes.Length);
            for (int i = 0; i < max; i++)
            {
                var l = i < leftBytes.Length ? leftBytes[i] : (byte)0;
                var r = i < rightBytes.Length ? rightBytes[i] : (byte)0;
                result |= l ^ r;
            }
            return result == 0;
        }
    }
}

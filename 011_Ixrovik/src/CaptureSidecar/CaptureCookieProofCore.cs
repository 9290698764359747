/*
 * Defines the claims in a browser proof cookie and signs them with HMAC-SHA256 in the form
 * base64url(JSON) + "." + base64url(MAC). Read reverses Issue and returns null for anything
 * oversized, malformed, wrongly signed, unparsable, of another version or expired. The signature
 * is checked before any JSON is parsed. The grant and decision types carry the outcome of a later
 * admission step: either a verified payload with its job, or a refusal code.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>
    /// Claims carried by a browser-held proof cookie.
    /// </summary>
    public sealed class CaptureCookiePayload
    {
        [JsonProperty("v")]
        public int Version { get; set; } = 1;

        [JsonProperty("job")]
        public string JobId { get; set; } = string.Empty;

        [JsonProperty("att")]
        public string AttemptId { get; set; } = string.Empty;

        [JsonProperty("sub")]
        public Guid SubjectId { get; set; }

        [JsonProperty("stm")]
        public Guid SecurityStamp { get; set; }

        [JsonProperty("host")]
        public string HostEntry { get; set; }

        [JsonProperty("uid")]
        public string UserId { get; set; } = string.Empty;

        [JsonProperty("store")]
        public string Store { get; set; } = string.Empty;

        [JsonProperty("item")]
        public string ItemId { get; set; } = string.Empty;

        [JsonProperty("nid")]
        public string NativeId { get; set; }

        [JsonProperty("lang")]
        public string Language { get; set; } = string.Empty;

        [JsonProperty("ver")]
        public int ItemVersion { get; set; }

        /// <summary>
        /// Milliseconds since the Unix epoch, compared in Read against ToUnixMs of the caller's
        /// clock.
        /// </summary>
        [JsonProperty("exp")]
        public long ExpiresUnixMs { get; set; }
    }

    /// <summary>
    /// Signs and verifies the sidecar's browser cookie with HMAC-SHA256. The
    /// claims are integrity-protected, not encrypted.
    /// </summary>
    public sealed class CaptureCookieSigner
    {
        public const string CookieName = "ixrovik-capture";
        private readonly byte[] _key;

        public CaptureCookieSigner(byte[] key = null)
        {
            // Without a supplied key a random 32-byte key is made, so cookies verify only against
            // this signer instance and stop verifying once it is replaced.
            _key = key ?? CaptureSecrets.RandomBytes(32);
            if (_key.Length < 32)
                throw new ArgumentException("The signing key must be at least 32 bytes.", nameof(key));
        }

        public string Issue(CaptureCookiePayload payload)
        {
            if (payload == null)
                throw new ArgumentNullException(nameof(payload));
            var encoded = CaptureSecrets.Base64Url(
                Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
            // The MAC covers the base64url text itself rather than the raw JSON, so Read can
            // verify it before decoding anything.
            var signature = CaptureSecrets.Base64Url(
                CaptureSecrets.HmacSha256(_key, Encoding.ASCII.GetBytes(encoded)));
            return encoded + "." + signature;
        }

        public CaptureCookiePayload Read(string value, DateTime nowUtc)
        {
            // The 4096-character cap bounds HMAC and decode work on oversized input.
            if (string.IsNullOrEmpty(value) || value.Length > 4096)
                return null;
            var split = value.IndexOf('.');
            // Exactly one dot with a non-empty payload part is required, so "a.b.c" or ".sig"
            // returns null.
            if (split <= 0 || split != value.LastIndexOf('.'))
                return null;
            var encoded = value.Substring(0, split);
            var expected = CaptureSecrets.HmacSha256(_key, Encoding.ASCII.GetBytes(encoded));
            var supplied = CaptureSecrets.FromBase64Url(value.Substring(split + 1));
            // The comparison takes the same time wherever the bytes differ, so timing does not
            // reveal how much of a forged MAC matched.
            if (!CaptureSecrets.FixedTimeEquals(supplied, expected))
                return null;

            var json = CaptureSecrets.FromBase64Url(encoded);
            if (json == null)
                return null;
            CaptureCookiePayload payload;
            try
            {
                payload = JsonConvert.DeserializeObject<CaptureCookiePayload>(Encoding.UTF8.GetString(json));
            }
            catch (JsonException)
            {
                return null;
            }
            if (payload == null || payload.Version != 1)
                return null;
            // Expiry is exclusive: a cookie whose exp equals the current millisecond is already
            // refused.
            return payload.ExpiresUnixMs > ToUnixMs(nowUtc) ? payload : null;
        }

        public static long ToUnixMs(DateTime utc)
        {
            // SpecifyKind only relabels the value as UTC without converting it, so callers must
            // pass true UTC. For example, 1970-01-01 00:00:01 gives 1000.
            return (long)(DateTime.SpecifyKind(utc, DateTimeKind.Utc) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }

    public sealed class CaptureCookieGrant
    {
        public CaptureCookieGrant(CaptureCookiePayload payload, CaptureJob job)
        {
            Payload = payload;
            Job = job;
        }

        public CaptureCookiePayload Payload { get; }
        public CaptureJob Job { get; }
    }

    /// <summary>
    /// When built through the factories it holds one outcome: Admit leaves Refusal null and Refuse
    /// leaves Grant null.
    /// </summary>
    public sealed class CaptureCookieDecision
    {
        private CaptureCookieDecision(CaptureCookieGrant grant, string refusal)
        {
            Grant = grant;
            Refusal = refusal;
        }

        public CaptureCookieGrant Grant { get; }
        public string Refusal { get; }

        internal static CaptureCookieDecision Admit(CaptureCookieGrant grant) => new CaptureCookieDecision(grant, null);
        internal static CaptureCookieDecision Refuse(string code) => new CaptureCookieDecision(null, code);
    }
}

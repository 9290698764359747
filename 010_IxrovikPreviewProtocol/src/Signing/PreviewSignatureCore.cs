using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Preview.Protocol.Signing
{
    // The preview key derivations: the key identifier (SHA-256), the gateway
    // credential and the redemption signature (HMAC-SHA256), with the strict
    // parsing and bounds checks of every presented value.
    internal static class PreviewSignatureCore
    {
        internal const int KeyIdLength = 22;

        internal const int SignatureLength = 43;

        private const int MinNonceLength = 16;

        private const int MaxNonceLength = 64;

        // The longest timestamp text read, in decimal digits.
        private const int MaxTimestampDigits = 12;

        private const string KeyIdLabel = "IXROVIK-PREVIEW-KEY-ID";

        private static readonly string[] HeaderNames = {
            "Ixrovik-Preview-Key-Id",
            "Ixrovik-Preview-Timestamp",
            "Ixrovik-Preview-Nonce",
            "Ixrovik-Preview-Origin",
            "Ixrovik-Preview-Signature"
        };

        internal static string Required(string previewKey)
        {
            // A key of only whitespace is refused here, because it would trim down to an empty
            // HMAC key.
            if (string.IsNullOrWhiteSpace(previewKey))
            {
                throw new ArgumentException("A preview key is required.", nameof(previewKey));
            }

            // A trimmed key signs the same as the same key typed with stray
            // whitespace, because that is what an environment hand-off produces.
            return previewKey.Trim();
        }

        internal static string KeyIdOf(string previewKey)
        {
            // The label keeps this SHA-256 apart from the HMAC inputs. Taking 22 characters of the
            // 43-character digest text keeps 132 bits.
            var digest = Sha256(Utf8(KeyIdLabel + "\n" + Required(previewKey)));
            return Base64UrlEncode(digest).Substring(0, KeyIdLength);
        }

        internal static bool IsKeyId(string value)
        {
            // Checks only the length and the alphabet; any 22 base64url characters pass.
            return IsBase64Url(value, KeyIdLength, KeyIdLength);
        }

        internal static string GatewayCredential(string previewKey, string ticket)
        {
            var key = Required(previewKey);
            if (string.IsNullOrEmpty(ticket))
            {
                throw new ArgumentException("A gateway credential is derived for a ticket.", nameof(ticket));
            }

            return Base64UrlEncode(Hmac(key, GatewayCanonical(KeyIdOf(key), ticket)));
        }

        internal static bool IsGatewayCredential(string previewKey, string ticket, string presented)
        {
            // Returns false instead of throwing, because every argument here is presented input.
            if (string.IsNullOrWhiteSpace(previewKey)
                || string.IsNullOrEmpty(ticket)
                || !IsBase64Url(presented, SignatureLength, SignatureLength))
            {
                return false;
            }

            // Trimmed exactly as Required does, so the same key signs and checks alike.
            var key = previewKey.Trim();
            // Presented is already 43 valid characters here, so the decode gives 32 bytes and
            // cannot throw.
            return FixedTimeEquals(Hmac(key, GatewayCanonical(KeyIdOf(key), ticket)), Base64UrlDecode(presented));
        }

        private static string GatewayCanonical(string keyId, string ticket)
        {
            // The "GATEWAY-2" label keeps a credential from ever matching a redemption signature
            // made with the same key.
            return "IXROVIK-PREVIEW-GATEWAY-2\n" + keyId + "\n" + ticket;
        }

        internal static bool TryNormalizeOrigin(string url, out string origin)
        {
            origin = string.Empty;
            if (string.IsNullOrWhiteSpace(url)
                || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || uri.UserInfo.Length > 0
                || uri.HostNameType == UriHostNameType.Unknown
                || uri.Host.Length == 0)
            {
                return false;
            }

            // IdnHost writes an internationalized name as punycode, so two spellings of one host
            // normalize alike. IPv6 keeps its bracketed form.
            var host = uri.HostNameType == UriHostNameType.IPv6 ? uri.Host : uri.IdnHost;
            origin = uri.Scheme + "://" + host.ToLowerInvariant()
                + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        internal static string AuthorityOf(string origin)
        {
            if (!TryNormalizeOrigin(origin, out var normalized)
                || !string.Equals(normalized, origin, StringComparison.Ordinal))
            {
                return null;
            }

            return normalized.Substring(normalized.IndexOf("://", StringComparison.Ordinal) + 3);
        }

        internal static string Canonical(string keyId, string origin, long timestamp, string nonce, string code)
        {
            // Joined with "\n", so a field holding a newline could make two field lists read
            // alike; the code is last and goes in unchecked.
            return string.Join("\n", "IXROVIK-PREVIEW-REDEEM-2", keyId, origin, timestamp.ToString(CultureInfo.InvariantCulture), nonce, code);
        }

        internal static Fields Sign(string previewKey, string target, string code, DateTimeOffset now, string nonce)
        {
            var key = Required(previewKey);
            if (!TryNormalizeOrigin(target, out var normalized))
            {
                throw new ArgumentException("The target is an absolute http or https URL without user information.", nameof(target));
            }

            if (code == null)
            {
                throw new ArgumentNullException(nameof(code));
            }

            var actualNonce = nonce ?? NewNonce();
            if (!IsBase64Url(actualNonce, MinNonceLength, MaxNonceLength))
            {
                throw new ArgumentException("A nonce is 16 to 64 base64url characters.", nameof(nonce));
            }

            // Whole seconds; the redemption is signed at the current second.
            var timestamp = now.ToUnixTimeSeconds();
            if (timestamp <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(now), "A redemption is signed after 1970.");
            }

            var keyId = KeyIdOf(key);
            return new Fields(
                keyId, normalized, timestamp, actualNonce,
                Base64UrlEncode(Hmac(key, Canonical(keyId, normalized, timestamp, actualNonce, code))));
        }

        internal static string NewNonce()
        {
            // 16 random bytes encode to 22 characters, which lies within the 16 to 64 the reader
            // accepts.
            var bytes = new byte[MinNonceLength];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
            }

            return Base64UrlEncode(bytes);
        }

        internal static bool IsPresented(Func<string, string> header)
        {
            foreach (var name in HeaderNames)
            {
                // An empty header counts as absent, so five empty headers read as not presented.
                if (!string.IsNullOrEmpty(header(name)))
                {
                    return true;
                }
            }

            return false;
        }

        internal static Fields Read(Func<string, string> header)
        {
            var keyId = header("Ixrovik-Preview-Key-Id");
            var timestampText = header("Ixrovik-Preview-Timestamp");
            var nonce = header("Ixrovik-Preview-Nonce");
            var origin = header("Ixrovik-Preview-Origin");
            var signature = header("Ixrovik-Preview-Signature");

            if (!IsKeyId(keyId)
                || !TryTimestamp(timestampText, out var timestamp)
                || !IsBase64Url(nonce, MinNonceLength, MaxNonceLength)
                || !TryNormalizeOrigin(origin, out var normalized)
                || !string.Equals(normalized, origin, StringComparison.Ordinal)
                || !IsBase64Url(signature, SignatureLength, SignatureLength))
            {
                return null;
            }

            return new Fields(keyId, normalized, timestamp, nonce, signature);
        }

        internal static bool IsFresh(Fields fields, DateTimeOffset now)
        {
            // Allows 120 seconds of clock skew in either direction, so a timestamp up to two
            // minutes in the future is also fresh.
            return Math.Abs(now.ToUnixTimeSeconds() - fields.Timestamp) <= 120;
        }

        internal static bool Verify(Fields fields, string previewKey, string code)
        {
            if (string.IsNullOrWhiteSpace(previewKey))
            {
                return false;
            }

            // The key is trimmed as in Sign, so a key with stray whitespace still verifies.
            var key = previewKey.Trim();

            // Key correspondence before authenticity: the cheap check first, the
            // signature second.
            if (!string.Equals(KeyIdOf(key), fields.KeyId, StringComparison.Ordinal))
            {
                return false;
            }

            return FixedTimeEquals(
                Hmac(key, Canonical(fields.KeyId, fields.Origin, fields.Timestamp, fields.Nonce, code ?? string.Empty)),
                Base64UrlDecode(fields.Value));
        }

        private static bool TryTimestamp(string text, out long timestamp)
        {
            timestamp = 0;

            // A non-empty run of decimal digits with no sign, no zero padding and
            // none of the words a lenient parser would admit.
            if (string.IsNullOrEmpty(text) || text.Length > MaxTimestampDigits || text[0] == '0')
            {
                return false;
            }

            foreach (var character in text)
            {
                if (character < '0' || character > '9')
                {
                    return false;
                }
            }

            // Only ASCII digits are left by here, so Parse cannot throw or overflow.
            timestamp = long.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
            return true;
        }

        private static byte[] Utf8(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        private static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        private static byte[] Hmac(string key, string text)
        {
            using (var hmac = new HMACSHA256(Utf8(key)))
            {
                return hmac.ComputeHash(Utf8(text));
            }
        }

        /// <summary>
        /// Reads every byte whatever the result, so the time taken does not show where a mismatch
        /// begins. Only a length difference returns early.
        /// </summary>
        private static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
            {
                return false;
            }

            var difference = 0;
            for (var i = 0; i < left.Length; i++)
            {
                difference |= left[i] ^ right[i];
            }

            return difference == 0;
        }

        private static bool IsBase64Url(string value, int minLength, int maxLength)
        {
            if (value == null || value.Length < minLength || value.Length > maxLength)
            {
                return false;
            }

            foreach (var character in value)
            {
                // The padding character '=' is not admitted, so only unpadded text passes.
                if ((character < 'A' || character > 'Z') && (character < 'a' || character > 'z')
                    && (character < '0' || character > '9') && character != '-' && character != '_')
                {
                    return false;
                }
            }

            return true;
        }

        private static string Base64UrlEncode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] Base64UrlDecode(string text)
        {
            // Called only after IsBase64Url has passed; unlike Base64Url.Decode, it does not
            // reject a length of 1 mod 4.
            var padded = text.Replace('-', '+').Replace('_', '/');
            var padding = (4 - padded.Length % 4) % 4;
            return Convert.FromBase64String(padded.PadRight(padded.Length + padding, '='));
        }

        internal sealed class Fields
        {
            internal Fields(string keyId, string origin, long timestamp, string nonce, string value)
            {
                KeyId = keyId;
                Origin = origin;
                Timestamp = timestamp;
                Nonce = nonce;
                Value = value;
            }

            internal string KeyId { get; }

            internal string Origin { get; }

            internal long Timestamp { get; }

            internal string Nonce { get; }

            internal string Value { get; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;

namespace Ixrovik.Preview.Protocol.Signing
{
    // The signed half of a preview handle redemption: one origin and one fresh
    // timestamp and nonce bound under a key identifier derived from the preview
    // key. The code is signed but never sent in the headers.
    public sealed class PreviewRedemptionSignature
    {
        private readonly PreviewSignatureCore.Fields _fields;

        private PreviewRedemptionSignature(PreviewSignatureCore.Fields fields)
        {
            _fields = fields;
        }

        public string KeyId => _fields.KeyId;

        public string Origin => _fields.Origin;

        public long Timestamp => _fields.Timestamp;

        public string Nonce => _fields.Nonce;

        public string Value => _fields.Value;

        /// <summary>
        /// A fresh array is built on every read; the signature header holds the HMAC, and the code
        /// itself is never sent.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, string>> Headers => new[]
        {
            new KeyValuePair<string, string>("Ixrovik-Preview-Key-Id", KeyId),
            new KeyValuePair<string, string>("Ixrovik-Preview-Timestamp", Timestamp.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("Ixrovik-Preview-Nonce", Nonce),
            new KeyValuePair<string, string>("Ixrovik-Preview-Origin", Origin),
            new KeyValuePair<string, string>("Ixrovik-Preview-Signature", Value)
        };

        /// <summary>
        /// A nonce left null is generated at random; one that is passed must already be 16 to 64
        /// base64url characters.
        /// </summary>
        public static PreviewRedemptionSignature Sign(
            string previewKey, string origin, string code, DateTimeOffset now, string nonce = null)
        {
            return new PreviewRedemptionSignature(
                PreviewSignatureCore.Sign(previewKey, origin, code, now, nonce));
        }

        public static string Canonical(string keyId, string origin, long timestamp, string nonce, string code)
        {
            return PreviewSignatureCore.Canonical(keyId, origin, timestamp, nonce, code);
        }

        public static string NewNonce()
        {
            return PreviewSignatureCore.NewNonce();
        }

        // Whether any of the five Ixrovik-Preview headers arrived at all:
        // presence routes the malformed answer, parsing classifies its quality.
        public static bool IsPresented(Func<string, string> header)
        {
            return PreviewSignatureCore.IsPresented(header ?? throw new ArgumentNullException(nameof(header)));
        }

        /// <summary>
        /// Null when any of the five headers is missing or malformed, including an origin not
        /// already in normal form.
        /// </summary>
        public static PreviewRedemptionSignature Read(Func<string, string> header)
        {
            var fields = PreviewSignatureCore.Read(header ?? throw new ArgumentNullException(nameof(header)));
            return fields == null ? null : new PreviewRedemptionSignature(fields);
        }

        /// <summary>
        /// Checked separately from Verify, so a caller must call both.
        /// </summary>
        public bool IsFresh(DateTimeOffset now)
        {
            return PreviewSignatureCore.IsFresh(_fields, now);
        }

        public bool Verify(string previewKey, string code)
        {
            return PreviewSignatureCore.Verify(_fields, previewKey, code);
        }
    }
}

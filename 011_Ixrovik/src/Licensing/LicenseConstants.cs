using System;

namespace Ixrovik.Licensing
{
    /// <summary>
    /// License service constants.
    ///
    /// The public key is stored XOR-encoded with the key 0x42, then Base64 encoded.
    /// This is not encryption (the public key is, well, public) - it's just obfuscation.
    /// The encoding is reversed at runtime to produce the actual key.
    ///
    /// Licensing is only enabled if the encoded public key is set.
    /// </summary>
    public static class LicenseConstants
    {
        /// <summary>
        /// License server URL.
        /// </summary>
        private static string _licenseServerUrl = "https://license.vendor.example";

        /// <summary>
        /// Public key, XOR-encoded with key 0x42 and Base64 encoded.
        /// </summary>
        private static string _encodedPublicKey = "b29vb28ABwULDGIQEQNiEhcADgsBYgkHG29vb29vT0gPCwsAASUJAQMTBwMzGi5pKS8lAwEOACcFFCkGFQMzKykYCmknMxYAeyouLWkaFw4MMS4hdQ8bMi0GGCAJCDcyT0g4CzAxDjYENTcqCXYlLzc6Awh0BQsTLQMyNnokCXIkaRB0bRoXNhQIDTAAJAUEDw4RO20mFHQHcW0AEG0BEXYKT0h7CDoINg8BaTgudBYYDiwzdQF7GjhpKnA4EggsNC8tLitpK3AEJCgRCXcaJAwtFyQOGHMsLChzAAUgOwgSJ3E2T0gwKyh0NSUDJAkhGi4ANCQODnN6AA8xFDUyJSwHBjAOKnYAFCd7JnR0LBE6Gg4KIwguCgwbNnIkMTcqNgkAc3MpT0hxEXYVczIxCXQOKBExMSwTCiojMhooASsoDA0aEzstE3YjbSY0BBMxbQoFcRAPBy0VKRAnKSk7Ly0sJSwzGykwT0gjLwkVGzghbS01c3cRDgwvJA4vLQkmNwEwBToJIxoscScTCwYDEwMAT0hvb29vbwcMBmIQEQNiEhcADgsBYgkHG29vb29v";

        /// <summary>
        /// Gets the license server URL.
        /// </summary>
        public static string LicenseServerUrl
        {
            // A null URL field is reported as an empty string, never null.
            get => _licenseServerUrl ?? string.Empty;
        }

        /// <summary>
        /// Gets whether licensing is enabled.
        /// </summary>
        public static bool IsLicensingEnabled =>
            !string.IsNullOrEmpty(_encodedPublicKey);

        /// <summary>
        /// Gets the decoded public key.
        /// </summary>
        public static string PublicKey
        {
            get
            {
                if (string.IsNullOrEmpty(_encodedPublicKey))
                    return string.Empty;

                // The key is decoded again on every read; nothing is cached.
                return DecodeKey(_encodedPublicKey);
            }
        }

        /// <summary>
        /// The API version header name.
        /// </summary>
        public const string LicenseServerApiVersionHeaderName = "X-Api-Version";

        /// <summary>
        /// V1 license server API.
        /// </summary>
        public const string LicenseServerApiVersionV1 = "v1";

        /// <summary>
        /// V2 license server API.
        /// </summary>
        public const string LicenseServerApiVersionV2 = "v2";

        /// <summary>
        /// Both V1 and V2 versions of the API.
        /// </summary>
        public const string LicenseServerApiVersionV1V2 = LicenseServerApiVersionV1 + "," + LicenseServerApiVersionV2;

        /// <summary>
        /// The XOR key used for de-obfuscating constants.
        /// </summary>
        private const byte XorKey = 0x42;

        /// <summary>
        /// Decodes an XOR-encoded Base64 string.
        /// </summary>
        private static string DecodeKey(string encoded)
        {
            // Throws FormatException when the input is not valid Base64; DecodeConfiguredKey
            // passes that on to its caller.
            var bytes = Convert.FromBase64String(encoded);
            for (int i = 0; i < bytes.Length; i++)
            {
                // XOR with one fixed byte is its own inverse, so the same loop both encodes and
                // decodes.
                bytes[i] = (byte)(bytes[i] ^ XorKey);
            }
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Decodes an XOR-encoded Base64 key, or returns an empty string when none is given.
        /// </summary>
        /// <param name="encoded">The XOR-encoded, Base64-encoded key.</param>
        public static string DecodeConfiguredKey(string encoded)
        {
            // Null or empty input gives an empty string rather than throwing, matching PublicKey
            // when no key is set.
            if (string.IsNullOrEmpty(encoded))
            {
                return string.Empty;
            }

            return DecodeKey(encoded);
        }
    }
}

using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>
    /// Random ids and codes, hashes, HMACs and base64url for the capture service's credentials.
    /// </summary>
    internal static class CaptureSecrets
    {
        /// <summary>Pairing codes avoid letters and digits that read alike (0/O, 1/I/L).</summary>
        private const string PairingAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

        private const int PairingCodeLength = 8;

        public static byte[] RandomBytes(int count)
        {
            return RandomNumberGenerator.GetBytes(count);
        }

        /// <summary>An unguessable, URL-safe job id.</summary>
        public static string NewId()
        {
            return Base64Url(RandomBytes(16));
        }

        /// <summary>A short code shown to an administrator, in two groups of four: "ABCD-EFGH".</summary>
        public static string NewPairingCode()
        {
            var code = new StringBuilder(PairingCodeLength + 1);
            for (var i = 0; i < PairingCodeLength; i++)
            {
                if (i == PairingCodeLength / 2)
                    code.Append('-');
                code.Append(PairingAlphabet[RandomNumberGenerator.GetInt32(PairingAlphabet.Length)]);
            }
            return code.ToString();
        }

        /// <summary>Drops separators and whitespace and upper-cases, so a code matches however it was typed.</summary>
        public static string NormalizePairingCode(string code)
        {
            if (string.IsNullOrEmpty(code))
                return string.Empty;
            var normalized = new StringBuilder(code.Length);
            foreach (var c in code)
            {
                if (char.IsLetterOrDigit(c))
                    normalized.Append(char.ToUpperInvariant(c));
            }
            return normalized.ToString();
        }

        public static byte[] Sha256(string value)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        public static byte[] HmacSha256(byte[] key, byte[] data)
        {
            return HMACSHA256.HashData(key, data);
        }

        /// <summary>Compares in time independent of the content; a null never matches.</summary>
        public static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            return left != null && right != null && CryptographicOperations.FixedTimeEquals(left, right);
        }

        public static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Decodes base64url; a missing or badly encoded value gives null.</summary>
        public static byte[] FromBase64Url(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            var padded = value.Replace('-', '+').Replace('_', '/');
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
                case 1: return null;
            }
            try
            {
                return Convert.FromBase64String(padded);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}

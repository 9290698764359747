using System;

namespace Ixrovik.Preview.Protocol
{
    // Unpadded base64url encoding and strict decoding.
    internal static class Base64Url
    {
        /// <summary>
        /// Unpadded: trailing '=' is dropped, so two bytes encode as three characters, not four.
        /// </summary>
        public static string Encode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Decode(string text)
        {
            if (text == null)
            {
                throw new FormatException("No base64url text.");
            }

            foreach (var character in text)
            {
                if ((character < 'A' || character > 'Z') && (character < 'a' || character > 'z')
                    && (character < '0' || character > '9') && character != '-' && character != '_')
                {
                    throw new FormatException("Not base64url text.");
                }
            }

            // A length of 1 mod 4 can never come from whole bytes, so no padding could repair it.
            if (text.Length % 4 == 1)
            {
                throw new FormatException("Not base64url text.");
            }

            var padded = text.Replace('-', '+').Replace('_', '/');
            // Restores the padding that Encode dropped: length 6 gets two '=', length 7 gets one,
            // a multiple of 4 gets none.
            var padding = (4 - padded.Length % 4) % 4;
            return Convert.FromBase64String(padded.PadRight(padded.Length + padding, '='));
        }
    }
}

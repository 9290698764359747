using System;
using System.Collections.Generic;
using System.Globalization;

namespace Ixrovik.Preview.Protocol
{
    // The preview cookie: the Set-Cookie value for a handle, and the handle
    // values a request's Cookie header carries. The value is written by hand so
    // that every attribute, Partitioned included, is emitted as intended.
    public static class PreviewHandleCookie
    {
        public static string Format(string handle, string path, double maxAgeSeconds)
        {
            // The handle is written raw into Set-Cookie, so a separator in it would break the
            // header or add attributes of its own.
            if (string.IsNullOrEmpty(handle) || HasUnsafeCharacter(handle))
            {
                throw new ArgumentException("A handle is printable and holds no separator.", nameof(handle));
            }

            // Floor-clamped seconds: NaN becomes 0 (deleted); finite values floor
            // and clamp into [0, int.MaxValue], written as non-negative integer text.
            var clamped = double.IsNaN(maxAgeSeconds)
                ? 0
                : Math.Max(0, Math.Floor(Math.Min(maxAgeSeconds, int.MaxValue)));
            // SameSite=None requires Secure, and Partitioned keeps the cookie inside the embedding
            // editor's partition.
            return "ixrovik-preview=" + handle
                + "; Path=" + Path(path)
                + "; Max-Age=" + ((long)clamped).ToString(CultureInfo.InvariantCulture)
                + "; HttpOnly; Secure; SameSite=None; Partitioned";
        }

        // A cookie path is printable, holds no separator, and must START with
        // "/": a value without the leading slash is one a browser refuses. A path
        // that fails either falls back to "/".
        public static string Path(string path)
        {
            return !string.IsNullOrEmpty(path) && path[0] == '/' && !HasUnsafeCharacter(path)
                ? path
                : "/";
        }

        // The values of the credentials in a request's Cookie header: values of
        // cookies whose name IS "ixrovik-preview", compared exactly (a prefixed
        // neighbour is the design's business, not ours).
        public static IReadOnlyList<string> Values(string cookieHeader)
        {
            var values = new List<string>();
            if (string.IsNullOrEmpty(cookieHeader))
            {
                return values;
            }

            // Splits on ';' without unquoting; a cookie with no '=' is skipped, and every
            // duplicate is returned in header order.
            foreach (var part in cookieHeader.Split(';'))
            {
                var separator = part.IndexOf('=');
                if (separator >= 0 && string.Equals(
                    part.Substring(0, separator).Trim(), "ixrovik-preview", StringComparison.Ordinal))
                {
                    // A value of "" is kept, so the caller sees that an empty credential was
                    // presented.
                    values.Add(part.Substring(separator + 1).Trim());
                }
            }

            return values;
        }

        // ';' separates attributes, ',' separates headers on one line, spaces
        // would split the value, and a control byte is not a cookie octet: any
        // one makes the header malformed.
        private static bool HasUnsafeCharacter(string value)
        {
            foreach (var character in value)
            {
                // char.IsWhiteSpace also catches non-ASCII spaces, which a plain comparison with '
                // ' would let through.
                if (character == ';' || character == ',' || char.IsWhiteSpace(character) || character < ' ' || character == 0x7F)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

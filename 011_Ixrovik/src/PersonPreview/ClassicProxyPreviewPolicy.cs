using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Security;
using Ixrovik.UrlProviders;

namespace Ixrovik.PersonPreview
{
    /// <summary>
    /// The person-preview rules for a rendering host reached through the
    /// classic proxy: which headers are dropped or stamped, which cookies
    /// pass, and how a redirect's location is rewritten.
    /// </summary>
    public static class ClassicProxyPreviewPolicy
    {
        /// <summary>The cookie that carries the head handle on a head request.</summary>
        public const string HeadHandleCookie = "ixrovik-preview";

        /// <summary>The header that carries a person-preview ticket on the credential-free reads.</summary>
        public const string TicketHeader = "X-Ixrovik-Preview-Ticket";

        /// <summary>The cache handling stamped on answers read with a ticket.</summary>
        public const string CacheControl = "private, no-store";

        /// <summary>The referrer policy stamped on answers read with a ticket.</summary>
        public const string ReferrerPolicy = "no-referrer";

        /// <summary>
        /// The request header by which the host proves an editor's right
        /// to a page's life. Its value is the rendering entry's editor
        /// secret when one is set, otherwise <see cref="ProxiedSignal"/>.
        /// </summary>
        public const string EditorSignalHeader = "X-Ixrovik-Editor";

        /// <summary>
        /// The signal stamped where a rendering entry names no editor
        /// secret: "proxied", which tells a store the request came from a
        /// rendering host at all, without naming this one. Not a credential
        /// and not unique.
        /// </summary>
        public const string ProxiedSignal = "proxied";

        /// <summary>
        /// Whether the preview ticket is the test for this entry's reads:
        /// the entry's own flag, and false where there is no entry.
        /// </summary>
        public static bool Applies(RenderingHostEntry entry)
        {
            // A null entry yields false, so a missing rendering entry never switches the ticket
            // test on.
            return entry?.PreviewTicket ?? false;
        }

        /// <summary>
        /// True only for a request header that could let the internal
        /// binding pose as a person: the credential header, the ticket
        /// and the editor signal. Nothing else is stripped.
        /// </summary>
        public static bool DropsRequestHeader(string name)
        {
            // Names are matched case-insensitively because HTTP header names are case-insensitive;
            // any other header passes through unchanged.
            return string.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, TicketHeader, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, EditorSignalHeader, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The value stamped on every head request of this entry: the
        /// entry's editor secret, or <see cref="ProxiedSignal"/> where the
        /// entry names none.
        /// </summary>
        public static string EditorSignalFor(RenderingHostEntry entry)
        {
            // A secret of only whitespace counts as none and falls back to the shared signal.
            if (!string.IsNullOrWhiteSpace(entry?.EditorSecret))
                return entry.EditorSecret;

            return ProxiedSignal;
        }

        /// <summary>
        /// True only for a cookie whose name is unmistakably reader-held:
        /// the word <c>ixrovik</c> ANYWHERE in it, which every
        /// authentication cookie Ixrovik issues names however the
        /// prefix reads (<c>IxrovikUser</c>, <c>IxrovikToken</c>,
        /// <c>IxrovikEditAs</c>), or the application's own
        /// <c>_phx</c> session cookie. The head handle cookie is not one.
        /// </summary>
        public static bool IsIxrovikCookie(string name)
        {
            // The head handle cookie is checked before the substring test because its own name
            // contains "ixrovik" and would otherwise be classed as reader-held.
            if (string.IsNullOrEmpty(name)
                || string.Equals(name, HeadHandleCookie, StringComparison.Ordinal))
                return false;

            // A substring match, so "myIxrovikPrefs" also counts; the _phx test is a prefix match
            // only.
            return name.IndexOf("ixrovik", StringComparison.OrdinalIgnoreCase) >= 0
                 || name.StartsWith("_phx", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every Set-Cookie from one answer that may be borne: the head
        /// handle cookie, nothing else. A cookie carrying a line break or
        /// a null character is skipped.
        /// </summary>
        public static IReadOnlyList<string> PassedSetCookies(IEnumerable<string> rawHeaders)
        {
            // Only the head handle cookie is kept, matched by its exact case-sensitive name; a
            // null header list yields an empty list.
            List<string> passed = new List<string>();

            foreach (string raw in rawHeaders ?? Enumerable.Empty<string>())
            {
                foreach (string cookie in SplitSetCookie(raw))
                {
                    // A line break or null character could split or end the header when it is
                    // written back out, so such a cookie is dropped whole.
                    if (cookie.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                        continue;

                    int equals = cookie.IndexOf('=');
                    // A cookie with no equals sign is taken as all name, so "ixrovik-preview"
                    // alone still matches.
                    string name = (equals < 0 ? cookie : cookie.Substring(0, equals)).Trim();
                    if (string.Equals(name, HeadHandleCookie, StringComparison.Ordinal))
                        passed.Add(cookie.Trim());
                }
            }

            return passed;
        }

        /// <summary>
        /// Splits a raw Set-Cookie value that carries several cookies
        /// into one string per cookie. An expiry date carries a comma,
        /// so a comma is a separator only when a cookie name and an
        /// equals sign follow it.
        /// </summary>
        public static IReadOnlyList<string> SplitSetCookie(string raw)
        {
            List<string> cookies = new List<string>();
            if (string.IsNullOrWhiteSpace(raw))
                return cookies;

            int start = 0;
            for (int i = 0; i < raw.Length; i++)
            {
                // "a=1; Expires=Wed, 09 Jun 2021, b=2" splits only before " b=2", because "09 Jun"
                // contains a space before any equals sign.
                if (raw[i] != ',' || !StartsCookie(raw, i + 1))
                    continue;

                cookies.Add(raw.Substring(start, i - start).Trim());
                start = i + 1;
            }

            // The tail after the last separator is always added; empty pieces such as those from a
            // trailing comma are dropped below.
            cookies.Add(raw.Substring(start).Trim());
            return cookies.Where(cookie => cookie.Length > 0).ToList();
        }

        private static bool StartsCookie(string raw, int index)
        {
            int i = index;
            while (i < raw.Length && raw[i] == ' ')
                i++;

            int nameStart = i;
            // The name ends at the first equals sign, semicolon, comma or space; only an equals
            // sign ending it makes the comma a separator.
            while (i < raw.Length && raw[i] != '=' && raw[i] != ';' && raw[i] != ',' && raw[i] != ' ')
                i++;

            // An empty name, as in ",=x", does not start a cookie.
            return i > nameStart && i < raw.Length && raw[i] == '=';
        }

        /// <summary>
        /// Rewrites a redirect's Location into the browsing host's own
        /// address space.
        /// </summary>
        public static string RewriteLocation(string location, string hostUrl)
        {
            return LocalPaths.ProxiedHeadLocation(location, hostUrl);
        }
    }
}

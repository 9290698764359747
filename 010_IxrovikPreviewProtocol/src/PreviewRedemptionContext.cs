using System;

namespace Ixrovik.Preview.Protocol
{
    // Where the head recognizes what requested a code. A loaded frame sends
    // headers no navigation can forge, so a redemption those headers do not prove
    // is refused before the design is asked anything.
    public static class PreviewRedemptionContext
    {
        public const string DestHeader = "Sec-Fetch-Dest";
        public const string SiteHeader = "Sec-Fetch-Site";
        public const string RefererHeader = "Referer";

        // The Referrer-Policy recommended for hosting the frame, so that the
        // editor's origin reaches the head as the Referer.
        public const string FrameReferrerPolicy = "strict-origin";

        // A frame-destined fetch only. A marked requester is admitted only from
        // the same origin; an unmarked same-site or same-origin requester is
        // refused under its own code; a cross-site requester must carry the
        // configured editor origin as its Referer.
        public static string Refusal(Func<string, string> header, string editorOrigin)
        {
            // A null lookup is a programming error and throws; a missing header only comes back as
            // a null value from the lookup.
            if (header == null)
            {
                throw new ArgumentNullException(nameof(header));
            }

            // Values are trimmed and lower-cased first, so "IFrame " still counts as "iframe".
            if (Value(header, DestHeader) != "iframe")
            {
                return PreviewHeadStates.FrameRequired;
            }

            var site = Value(header, SiteHeader);
            // A marked frame can only be the editor's own same-origin frame; the mark from any
            // other site is refused.
            if (!string.IsNullOrEmpty(header("X-Ixrovik-Editor")))
            {
                return site == "same-origin"
                    ? null
                    : PreviewHeadStates.FrameRequired;
            }

            // Unmarked same-site or same-origin is a frame no configured editor
            // built; refuse it under its own code.
            if (site == "same-site" || site == "same-origin")
            {
                return PreviewHeadStates.EditorSameSite;
            }

            if (site != "cross-site")
            {
                return PreviewHeadStates.FrameRequired;
            }

            // Checked only after the request has proved to be cross-site, so a missing editor
            // origin surfaces only where it is needed.
            if (!Signing.PreviewOrigins.TryNormalize(editorOrigin, out var expected))
            {
                return PreviewHeadStates.HeadNotConfigured;
            }

            // Compared by origin, so any path on the editor's Referer matches; this depends on the
            // strict-origin policy above.
            return Signing.PreviewOrigins.TryNormalize(header(RefererHeader), out var observed)
                && string.Equals(observed, expected, StringComparison.Ordinal)
                ? null
                : PreviewHeadStates.EditorOriginRequired;
        }

        private static string Value(Func<string, string> header, string name)
        {
            return header(name)?.Trim().ToLowerInvariant();
        }
    }
}

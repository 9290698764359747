namespace Ixrovik.Preview.Protocol
{
    // Every head state a receiving gateway renders, with its HTTP status.
    public static class PreviewHeadStates
    {
        // The designation's code is malformed.
        public const string CodeInvalid = "preview-code-invalid";

        // The head lacks configuration it needs.
        public const string HeadNotConfigured = "preview-head-not-configured";

        // The gateway could not reach the owning design.
        public const string RedemptionUnreachable = "preview-redemption-unreachable";

        // The redemption answer could not be read.
        public const string RedemptionMalformed = "preview-redemption-malformed";

        // The design refused the redemption.
        public const string RedemptionRefused = "preview-redemption-refused";

        // The credential names a session the design answers unknown.
        public const string SessionLost = "preview-session-lost";

        // No cookie was set after a successful redemption.
        public const string CookieBlocked = "preview-cookie-blocked";

        // A state store could not persist a session.
        public const string StoreUnavailable = "preview-store-unavailable";

        // The redemption arrived where no header proves a loaded frame.
        public const string FrameRequired = "preview-frame-required";

        // An unmarked frame from the same site or origin as the preview.
        public const string EditorSameSite = "preview-editor-same-site";

        // A cross-site frame arrived without the configured editor's referer.
        public const string EditorOriginRequired = "preview-editor-origin-required";

        /// <summary>
        /// A code not listed here, for example a review-scope- refusal, answers with the fallback
        /// status, 403 unless the caller gives another.
        /// </summary>
        public static int StatusOf(string code, int fallback = 403)
        {
            switch (code)
            {
                case CodeInvalid:
                    return 400;
                case HeadNotConfigured:
                    return 500;
                case RedemptionUnreachable:
                    // Both failures of the upstream design are gateway errors, 502.
                    return 502;
                case RedemptionMalformed:
                    return 502;
                case RedemptionRefused:
                    return 403;
                case SessionLost:
                    // 401 tells the editor the credential must be redeemed again, not that access
                    // is denied outright.
                    return 401;
                case CookieBlocked:
                    return 401;
                case StoreUnavailable:
                    return 503;
                case FrameRequired:
                    return 403;
                case EditorSameSite:
                    return 403;
                case EditorOriginRequired:
                    return 403;
                default:
                    return fallback;
            }
        }
    }
}

namespace Ixrovik.Preview.Protocol;

/// <summary>
/// Wire constants shared by both surfaces.
/// </summary>
public static class PreviewProtocol
{
    // ----- Paths ------------------------------------------------------------------------

    /// <summary>Path prefix every preview endpoint shares.</summary>
    public const string Prefix = "/ixrovik/preview";

    /// <summary>Final segment of the frame address a person opens.</summary>
    public const string CodeSegment = "code";

    /// <summary>Final segment of the redemption endpoint.</summary>
    public const string TicketSegment = "ticket";

    /// <summary>Final segment of the outcome endpoint.</summary>
    public const string OutcomeSegment = "outcome";

    /// <summary>The redemption endpoint's path.</summary>
    public const string TicketRoute = Prefix + "/" + TicketSegment;

    // ----- Frame URL ---------------------------------------------------------------------

    /// <summary>Query parameter carrying the single-use code.</summary>
    public const string CodeParameter = "ixrovik_preview";

    /// <summary>The frame URL's marker parameter.</summary>
    public const string FrameMarkerParameter = "ixrovik";

    // ----- Cookie ------------------------------------------------------------------------

    /// <summary>The cookie carrying the granted person's handle.</summary>
    public const string HandleCookie = "ixrovik-preview";

    /// <summary>Attributes the handle cookie is set with.</summary>
    public const string HandleCookieAttributes = "HttpOnly; Secure; SameSite=None; Partitioned";

    // ----- Back channel ------------------------------------------------------------------

    /// <summary>Header carrying the redeemed ticket on a back-channel request.</summary>
    public const string TicketHeader = "X-Ixrovik-Preview-Ticket";

    /// <summary>Header naming Ixrovik's refusal reason on a refused answer.</summary>
    public const string RefusalHeader = "Ixrovik-Preview-Refusal";

    /// <summary>
    /// Header name for the editor signal on back-channel traffic.
    /// </summary>
    public const string EditorSignalHeader = "X-Ixrovik-Editor";

    /// <summary>Response header naming the admitted review scope.</summary>
    public const string ReviewScopeHeader = "Ixrovik-Review-Scope";

    // ----- Signing -----------------------------------------------------------------------

    public const int Version = 2;

    /// <summary>
    /// Signature headers, sent together on a signed back-channel request.
    /// </summary>
    public const string KeyIdHeader = "Ixrovik-Preview-Key-Id";

    public const string TimestampHeader = "Ixrovik-Preview-Timestamp";

    public const string NonceHeader = "Ixrovik-Preview-Nonce";

    public const string OriginHeader = "Ixrovik-Preview-Origin";

    public const string SignatureHeader = "Ixrovik-Preview-Signature";

    /// <summary>
    /// Separate scheme labels for redemption and gateway, so a signature made for one cannot be
    /// replayed against the other.
    /// </summary>
    public const string RedemptionScheme = "IXROVIK-PREVIEW-REDEEM-2";

    public const string GatewayScheme = "IXROVIK-PREVIEW-GATEWAY-2";

    /// <summary>
    /// Allowed clock difference for a signature timestamp, in seconds: two minutes either way.
    /// </summary>
    public const int SignatureSkewSeconds = 120;

    /// <summary>
    /// Upper bound on a ticket's lifetime in seconds, which is 480 minutes, or eight hours.
    /// </summary>
    public const int TicketCapSeconds = 28800;

    /// <summary>The default deadline of one back-channel call.</summary>
    public const int RedemptionTimeoutMilliseconds = 5_000;

    /// <summary>Longest ticket value accepted.</summary>
    public const int MaxTicketLength = 512;
}

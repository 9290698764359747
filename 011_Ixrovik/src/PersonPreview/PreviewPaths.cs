namespace Ixrovik.PersonPreview;

/// <summary>
/// Where the surface lives, so the surface and its filter match without either
/// naming the other.
/// </summary>
public static class PreviewPaths
{
    public const string Prefix = "/ixrovik/preview";
    public const string CodeSegment = "code";
    public const string TicketSegment = "ticket";
    public const string OutcomeSegment = "outcome";
    public const string TicketHeader = "X-Ixrovik-Preview-Ticket";
    public const string RefusalHeader = "Ixrovik-Preview-Refusal";
    public const string FrameParameter = "ixrovik_preview";

    // A read's answer differs by ticket as well as by authorization, so a
    // shared cache must not hand one ticket's response to another.
    public const string VaryHeaders = "Authorization, " + TicketHeader;

    /// <summary>
    /// Segments that a page of the workspace can never use as its first segment.
    /// </summary>
    private static readonly string[] Reserved = [CodeSegment, TicketSegment, OutcomeSegment];

    public static bool IsReserved(string? segment)
        => segment is not null
            && Reserved.Any(reserved => string.Equals(reserved, segment, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether a path's permission is decided by the surface itself rather than
    /// by the request's own identity.
    /// </summary>
    /// <remarks>
    /// A surface path that is not one of the surface's own segments is a page of
    /// the workspace acting as the previewed person; the code and outcome paths
    /// act as their signed-in caller, so this returns false for them.
    /// </remarks>
    public static bool IsSelfAuthenticatingPath(string path)
    {
        // The prefix must end at a slash, so a path that only starts with the same letters is not
        // a surface path.
        if (string.IsNullOrEmpty(path)
            || !path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
            || path.Length == Prefix.Length
            || path[Prefix.Length] != '/') return false;

        // Repeated slashes after the prefix are dropped, so a doubled slash still yields the first
        // segment.
        var relative = path[Prefix.Length..].TrimStart('/');

        if (relative.Length == 0) return false;

        var slash = relative.IndexOf('/');
        // With no further slash the whole remainder is the head; for example
        // "/ixrovik/preview/docs/a" gives "docs".
        var head = slash < 0 ? relative : relative[..slash];

        if (head.Length == 0) return false;

        // Only the ticket path itself may answer unauthenticated, so it must be
        // the whole path rather than a segment inside one.
        if (string.Equals(head, TicketSegment, StringComparison.OrdinalIgnoreCase))
            return slash < 0;

        // Code and outcome act as their signed-in caller, so a reserved head is false here.
        return !IsReserved(head);
    }
}

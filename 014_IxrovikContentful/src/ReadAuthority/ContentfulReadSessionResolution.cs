namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// What the read authority answered for one person's reads of one mount: the session when the
/// reads are authorized, or the status that says why they are not.
/// </summary>
public sealed class ContentfulReadSessionResolution
{
    private ContentfulReadSessionResolution(ContentfulReadSessionStatus status, ContentfulReadSession? session)
    {
        Status = status;
        Session = session;
    }

    public ContentfulReadSessionStatus Status { get; }

    /// <summary>The authorized session; null when the reads are refused.</summary>
    public ContentfulReadSession? Session { get; }

    /// <summary>True when a session was resolved and authorized.</summary>
    public bool IsResolved => IsAuthorized && Session is not null;

    /// <summary>True for the Authorized and Resolved statuses alike.</summary>
    public bool IsAuthorized => Status is ContentfulReadSessionStatus.Authorized or ContentfulReadSessionStatus.Resolved;

    internal static ContentfulReadSessionResolution Resolved(ContentfulReadSession session) =>
        new(ContentfulReadSessionStatus.Resolved, session ?? throw new ArgumentNullException(nameof(session)));

    internal static ContentfulReadSessionResolution Authorized(ContentfulReadSession session) =>
        new(ContentfulReadSessionStatus.Authorized, session ?? throw new ArgumentNullException(nameof(session)));

    internal static ContentfulReadSessionResolution Refused(ContentfulReadSessionStatus status) =>
        status is ContentfulReadSessionStatus.Authorized or ContentfulReadSessionStatus.Resolved
            ? throw new ArgumentOutOfRangeException(nameof(status), status, "A refusal needs a refusing status.")
            : new(status, null);
}

namespace Ixrovik.Server.Security;

/// <summary>
/// The outcome of one CMS account link moving to the end state that cuts off
/// braid write access without deleting the link.
/// </summary>
public sealed class LinkedAccountEnd
{
    /// <summary>Creates the outcome for one ended link.</summary>
    /// <param name="subjectId">The subject whose link moved.</param>
    /// <param name="link">The link as it now reads.</param>
    /// <param name="secret">The secret that was discovered before the clear, or <see langword="null"/>.</param>
    /// <param name="reason">What ended it, named for a log line.</param>
    public LinkedAccountEnd(Guid subjectId, LinkedCmsTokenRecord link, string? secret, string reason)
    {
        // The link is required because ToString reads its provider and id.
        ArgumentNullException.ThrowIfNull(link);
        // A blank reason would leave the log line with nothing in its parentheses, so it is
        // refused up front.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        SubjectId = subjectId;
        Link = link;
        // Secret may be null when none was discovered before the clear.
        Secret = secret;
        Reason = reason;
    }

    /// <summary>Gets the subject whose link moved.</summary>
    public Guid SubjectId { get; }

    /// <summary>Gets the link as it now reads.</summary>
    public LinkedCmsTokenRecord Link { get; }

    /// <summary>Gets the secret discovered before the clear, or <see langword="null"/>.</summary>
    public string? Secret { get; }

    /// <summary>Gets what ended the link.</summary>
    public string Reason { get; }

    /// <inheritdoc/>
    public override string ToString() =>
        $"{Link.Provider} link {Link.Id} of {SubjectId:D} ({Reason})";
}

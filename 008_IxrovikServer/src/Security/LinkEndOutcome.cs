namespace Ixrovik.Server.Security;

/// <summary>
/// What ending a linked account at the CMS came to: the <see cref="Kind"/>, why where it did not
/// end there, and whether the answer is final. Not sent and failed are not final: the end is
/// retried.
/// </summary>
public sealed class LinkEndOutcome
{
    private LinkEndOutcome(LinkEndAtCms kind, string? reason)
    {
        Kind = kind;
        Reason = reason;
    }

    public static LinkEndOutcome EndedAtCms { get; } = new(LinkEndAtCms.EndedAtCms, null);

    public static LinkEndOutcome NothingAtCms { get; } = new(LinkEndAtCms.NothingAtCms, null);

    public static LinkEndOutcome KeptForAnotherLink { get; } = new(LinkEndAtCms.KeptForAnotherLink, null);

    public static LinkEndOutcome AlreadyEnded { get; } = new(LinkEndAtCms.AlreadyEnded, null);

    public LinkEndAtCms Kind { get; }

    public string? Reason { get; }

    public bool IsFinal => Kind is not (LinkEndAtCms.NotSent or LinkEndAtCms.Failed);

    /// <summary>The kind as answers and logs spell it, e.g. "ended-at-cms" or "not-sent".</summary>
    public string Spelling => Kind switch
    {
        LinkEndAtCms.EndedAtCms => "ended-at-cms",
        LinkEndAtCms.NothingAtCms => "nothing-at-cms",
        LinkEndAtCms.KeptForAnotherLink => "kept-for-another-link",
        LinkEndAtCms.NotSent => "not-sent",
        LinkEndAtCms.Failed => "failed",
        _ => "already-ended",
    };

    public static LinkEndOutcome NotSent(string reason) => new(LinkEndAtCms.NotSent, reason);

    public static LinkEndOutcome Failed(string reason) => new(LinkEndAtCms.Failed, reason);

    /// <summary>
    /// The weaker of two answers: a failure over a not-sent, either over a final answer; between
    /// two final answers the first stands.
    /// </summary>
    public static LinkEndOutcome Weakest(LinkEndOutcome first, LinkEndOutcome second)
        => Rank(second) < Rank(first) ? second : first;

    private static int Rank(LinkEndOutcome outcome) => outcome.Kind switch
    {
        LinkEndAtCms.Failed => 0,
        LinkEndAtCms.NotSent => 1,
        _ => 2,
    };

    public override string ToString() => Reason is null ? Spelling : $"{Spelling} ({Reason})";
}

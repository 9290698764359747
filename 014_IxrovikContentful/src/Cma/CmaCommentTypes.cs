using System.Text.Json;

namespace Ixrovik.Contentful.Cma;

/// <summary>Outcome of creating a CMA comment.</summary>
public abstract record CmaCommentCreateResult
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so Created, NotCreated and
    /// Uncertain are the only outcomes and a switch over them can be complete.
    /// </summary>
    private CmaCommentCreateResult() { }

    /// <summary>The comment was created.</summary>
    public sealed record Created(CmaComment Comment) : CmaCommentCreateResult;

    /// <summary>The create was refused.</summary>
    public sealed record NotCreated(CmaCommentRefusal Refusal) : CmaCommentCreateResult;

    /// <summary>The outcome is not known.</summary>
    public sealed record Uncertain(string Reason) : CmaCommentCreateResult;
}

/// <summary>Outcome of a CMA comment body update.</summary>
public abstract record CmaCommentWriteResult
{
    /// <summary>
    /// The private constructor keeps the outcomes to the four nested records. Conflict carries
    /// nothing because a failed expected-version check returns no comment or version.
    /// </summary>
    private CmaCommentWriteResult() { }

    /// <summary>Carries the comment and its new version.</summary>
    public sealed record Done(int Version, CmaComment Comment) : CmaCommentWriteResult;

    /// <summary>The write was refused.</summary>
    public sealed record Refused(CmaCommentRefusal Refusal) : CmaCommentWriteResult;

    /// <summary>The expected-version precondition failed.</summary>
    public sealed record Conflict : CmaCommentWriteResult;

    /// <summary>The outcome is not known.</summary>
    public sealed record Uncertain(string Reason) : CmaCommentWriteResult;
}

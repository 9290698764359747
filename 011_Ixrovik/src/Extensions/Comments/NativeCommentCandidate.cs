using System;

namespace Ixrovik.Extensions.Comments;

/// <summary>
/// One comment in the content store that an unconfirmed comment could be; BodyMatches says whether
/// its body is the one that was sent.
/// </summary>
public sealed class NativeCommentCandidate
{
    public string NativeId { get; set; }
    public string Text { get; set; }
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
    public long Version { get; set; }
    public bool IsResolved { get; set; }
    public bool BodyMatches { get; set; }
}

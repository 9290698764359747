using System.Collections.Generic;
using Ixrovik.Reviews;

namespace Ixrovik.Extensions.Comments;

/// <summary>
/// The content store's comments that an unconfirmed comment of the author could have become, with
/// the row as it now stands. Listing stays "complete" unless the entry's listing could not be read,
/// when it is "unknown" with the reason.
/// </summary>
public sealed class NativeCommentCandidatesResponse
{
    public Comment Comment { get; set; }
    public string NativeState { get; set; }
    public string Listing { get; set; } = "complete";
    public string ListingReason { get; set; }
    public string Message { get; set; }
    public List<NativeCommentCandidate> Candidates { get; } = new();
}

using Ixrovik.Content;
using Ixrovik.Sharing;

namespace Ixrovik.Reviews;

/// <summary>
/// A host's answer to "may this reader comment here, and where?" — the seam
/// the cross-store comment proof drives. <see cref="Residence"/> names where
/// the local host's own tree residence puts the entry: <c>local</c> (no
/// residence — comments are native, <see cref="NativeComments"/> names the
/// store), <c>owned</c> (the tree has its home store here — comments are
/// native and name it), or <c>away</c> (the tree is connected elsewhere: a
/// browser following the answer comments there, never into materialized
/// local content, and <see cref="Connect"/> names the manifest to follow).
/// </summary>
public sealed class CommentEligibilityResponse
{
    /// <summary>Comments are native to this host: <see cref="Store"/> names
    /// the store they live in.</summary>
    public bool NativeComments { get; set; }

    /// <summary>Where this host keeps its own comments.</summary>
    public string Store { get; set; }

    /// <summary>Where the comment residence faces on the network.</summary>
    public string Residence { get; set; } = "local";

    /// <summary>
    /// Whether this reader may comment on this residence. A share-link
    /// (curation-only) grant is a refusal alike at every residence, comments
    /// included (CN §§16–17).
    /// </summary>
    public bool MayComment { get; set; } = true;

    /// <summary>The residence's comment store when the residence is away.</summary>
    public string SystemName { get; set; }

    /// <summary>
    /// The host's structured stop, when consent (not a mechanical fault)
    /// refused the reader.
    /// </summary>
    public CommentWriteRefusalResponse Refusal { get; set; }

    /// <summary>
    /// The manifest for following an away residence's store. Absent for an
    /// unverified or refused entry (CN §49), which a browser hosts as a
    /// message, not a surface.
    /// </summary>
    public CommentConnectInfo Connect { get; set; }

    /// <summary>The accepting component's limits.</summary>
    public CommentLimitFacts Facts { get; set; }

    /// <summary>
    /// The component entry a field breakpoint (OF §91) answers with: present
    /// exactly when <see cref="Residence"/> is <c>field</c>. Live comment
    /// surfaces follow this one entry only — never the breakpoint contract's
    /// sibling entries (OF §89 grants no sibling or parent authority).
    /// </summary>
    public string ComponentEntryId { get; set; }
}

/// <summary>
/// Where a browser follows an away residence's comment store: the manifest,
/// the same document shape as a content connect (see the content connect
/// manifest) and an invitation connect (see the invitation manifest), so the
/// browser's one connection surface serves all three. The authority is a
/// card-file entry, never a raw address (CN appendix A two-store proof).
/// </summary>
public sealed class CommentConnectInfo
{
    /// <summary>
    /// The residence's local store name. Comments are pinned to the store
    /// they were written in (CN §46a), so the connection names both stores
    /// and pins the exchange to them.
    /// </summary>
    public string SystemName { get; set; }

    /// <summary>The store the comment papers live in.</summary>
    public string Store { get; set; } = string.Empty;

    /// <summary>The host URL a fresh manifest fetch finds.</summary>
    public string Url { get; set; }
}

/// <summary>Limits a browser renders before it attempts a write.</summary>
public sealed class CommentLimitFacts
{
    /// <summary>Whether the thread is silent about field comments (OF §88).
    /// A live surface derives affordances from this fact alone — it never
    /// guesses from an address (OF §84) and treats the fact as static for
    /// the session.</summary>
    public string FieldComments { get; set; } = "unknown";

    /// <summary>Maximum scalar text characters.</summary>
    public int TextLimit { get; set; }

    /// <summary>Maximum structured nodes.</summary>
    public int NodeLimit { get; set; }

    /// <summary>Maximum comments on one entry.</summary>
    public int MaxCommentsPerEntry { get; set; }

    /// <summary>Reads a content server's facts into the surface's shape.</summary>
    public static CommentLimitFacts Of(Extensions.Comments.CommentThreadFacts facts) =>
        new()
        {
            TextLimit = facts.TextLimit,
            NodeLimit = facts.NodeLimit,
            MaxCommentsPerEntry = facts.MaxCommentsPerEntry,
            FieldComments = facts.FieldComments == Extensions.Comments.FieldCommentSupport.Available
                ? "available"
                : facts.FieldComments == Extensions.Comments.FieldCommentSupport.Unavailable
                    ? "unavailable"
                    : "unknown"
        };
}

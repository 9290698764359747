using Ixrovik.Content;
using Ixrovik.Extensions.Comments;
using Ixrovik.Sharing;
using System;

namespace Ixrovik.Reviews;

/// <summary>
/// The author of one comment write: the author key, a display snapshot,
/// the security subject and the standing flags a write is judged by.
/// </summary>
public sealed class CommentWriter
{
    /// <summary>
    /// Builds one write's author; only the author key is checked here, and the other arguments are
    /// stored as given, null included.
    /// </summary>
    public CommentWriter(
        string userName,
        string displayName,
        ActingSubject subject,
        bool isShareLinkGuest,
        bool isAdministrator)
    {
        // An empty or whitespace key is refused at construction, so every writer carries a usable
        // author key, which StoreSubject falls back to when Subject is null.
        if (string.IsNullOrWhiteSpace(userName))
        {
            throw new ArgumentException("A comment writer has an author key.", nameof(userName));
        }
        UserName = userName;
        DisplayName = displayName;
        // Subject may be null; StoreSubject then builds an account subject from UserName instead
        // of failing.
        Subject = subject;
        IsShareLinkGuest = isShareLinkGuest;
        IsAdministrator = isAdministrator;
    }

    /// <summary>Stable session key; authoritative author identity in CN's proofs.</summary>
    public string UserName { get; }

    /// <summary>Snapshot for display; replies record these with the stored writer.</summary>
    public string DisplayName { get; }

    /// <summary>The guest's signed security subject, for the two-map limit veto (CN §56).</summary>
    public ActingSubject Subject { get; }

    /// <summary>Share-link guests may be marked in the protected record, then refused
    /// before an ordinary limit veto on new target placements (CN §§17, 56, 68).</summary>
    public bool IsShareLinkGuest { get; }

    /// <summary>An administrator's authenticated service pin (CN §67): under an
    /// account system one sentence may name several of an administrator's own
    /// accounts, but only a named-account author is an administrator — resolved
    /// at the one serving pin, which carries a named account
    /// (Ixrovik.Server.Web.Mvc RestEditorSeamService.IsAdministrator).</summary>
    public bool IsAdministrator { get; }

    /// <summary>
    /// The subject this service request acts on — an account's known identity,
    /// or one entry's session subject. Null only for a reader no session map
    /// assigned one (an account system running without sessions), which falls
    /// back to the named-users form of the author key (CN §15).
    /// </summary>
    public ActingSubject StoreSubject => Subject
        ?? new ActingSubject(ActingSubjectKind.Person, null, UserName);
}

/// <summary>
/// The REST seam's answer for one comment write: <see cref="Saved"/> is
/// false when the owner, one owner in the chain over, or a break's other
/// store refused, and a refusal never becomes server trouble — a store
/// outage or a write the callee was never asked to make surfaces as an
/// exception instead, and the seam renders the two differently (CN §§41, 71,
/// host doc §6.12). <see cref="Uncertain"/> narrows a refusal further:
/// remote delivery was attempted and its answer the seam could not obtain,
/// so the reader may already have saved the comment — the answer a
/// connected entry gives whenever delivery itself could have written on a
/// host that predates the write-time break contract (OF §88).
/// Messages stay the host's own.
/// </summary>
public sealed class CommentWriteOutcome
{
    /// <summary>
    /// The private constructor keeps the factories below as the only way to build an outcome, so
    /// each one fixes its own combination of Saved, Denial and Uncertain.
    /// </summary>
    private CommentWriteOutcome(
        bool saved,
        Comment comment,
        CommentWriteDenial denial,
        bool uncertain,
        string message)
    {
        // Saved is not checked against Comment here; each factory supplies a matching pair, such
        // as Refused always passing a null comment.
        Saved = saved;
        Comment = comment;
        Denial = denial;
        // Only Of can set Uncertain, since it is the only factory that takes a delivered answer;
        // Local and Refused always pass false.
        Uncertain = uncertain;
        Message = message;
    }

    /// <summary>
    /// A local write has no denial, message or uncertainty; the caller's saved flag decides the
    /// outcome and comment may be null when nothing was stored.
    /// </summary>
    public static CommentWriteOutcome Local(bool saved, Comment comment) =>
        new(saved, comment, denial: null, uncertain: false, message: null);

    /// <summary>One entry's settled answer off the wire (CN §49).</summary>
    public static CommentWriteOutcome Of(NativeWriteResult result) =>
        new(!result.IsRefused, result.Comment, result.Denial, result.Uncertain,
            result.Message);

    /// <summary>A refusal disposed locally: the component can only be
    /// refused, because a comment crossing a closed threshold is a veto
    /// delivery can recognize but never produce (OF §88's level-2 refusal).</summary>
    public static CommentWriteOutcome Refused(CommentWriteDenial denial) =>
        new(saved: false, comment: null, denial, uncertain: false, message: null);

    /// <summary>Whether a comment record now exists.</summary>
    public bool Saved { get; }

    /// <summary>The created record on success.</summary>
    public Comment Comment { get; }

    /// <summary>
    /// The stop speaking for the storing entry — the writer's own owner first
    /// (CN §41), deeper containers in their pass — when consent refused the
    /// reader, never set beside an exception.
    /// </summary>
    public CommentWriteDenial Denial { get; }

    /// <summary>
    /// Whether a refusal (<see cref="Saved"/> false with a <see cref="Denial"/>)
    /// rests on an answer the seam could not obtain rather than one it
    /// received: delivery had already gone out and one of the settling calls
    /// failed, so the reader may already have saved the comment and a retry
    /// is the wrong offer (OF §83).
    /// </summary>
    public bool Uncertain { get; }

    /// <summary>Host message when the write refused or failed.</summary>
    public string Message { get; }
}

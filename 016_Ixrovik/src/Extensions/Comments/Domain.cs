using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Comments;

/// <summary>
/// Comment body is structured parts, not source text. Parts other than plain text are kept
/// as they are and never interpreted or unescaped.
/// </summary>
public static class CommentBody
{
    /// <summary>
    /// Merges adjacent text parts and drops what carries nothing. Two comments with the same
    /// meaning compare equal however they were split, which an append-and-diff writer needs.
    /// </summary>
    public static IReadOnlyList<CommentBodyPart> Normalize(IEnumerable<CommentBodyPart> parts)
    {
        // Normalising a null sequence is refused outright rather than read as an empty body, so a
        // caller that lost its parts cannot pass them off as a comment that says nothing.
        if (parts == null) throw new ArgumentNullException(nameof(parts));

        List<CommentBodyPart> normalized = new();
        // Text seen since the last non-text part, not yet emitted. Null and empty both mean
        // nothing is pending.
        string? pending = null;

        foreach (CommentBodyPart part in parts)
        {
            // A null part is refused rather than skipped, so one bad entry cannot quietly shorten
            // a body.
            if (part == null)
                throw new ArgumentException("A body part cannot be null.", nameof(parts));

            if (part is CommentBodyPart.Text text)
            {
                // Adjacent text parts fold into one: "ab" + "" + "c" becomes a single "abc", so
                // two splits of the same words compare equal.
                pending = (pending ?? string.Empty) + text.Value;
                continue;
            }

            // Flush the gathered text before a non-text part so order is kept; an empty run is
            // dropped instead of leaving an empty text part behind.
            if (!string.IsNullOrEmpty(pending))
                normalized.Add(new CommentBodyPart.Text(pending));
            pending = null;

            normalized.Add(part);
        }

        // A body ending in text still has its last run pending here; without this flush the
        // trailing text would be lost.
        if (!string.IsNullOrEmpty(pending))
            normalized.Add(new CommentBodyPart.Text(pending));

        return normalized.AsReadOnly();
    }

    /// <summary>True when two bodies would store the same comment.</summary>
    public static bool SameAs(
        IEnumerable<CommentBodyPart> left,
        IEnumerable<CommentBodyPart> right)
    {
        // Both sides are normalised first, so [“a”,“b”] and [“ab”] count as the same body. Parts
        // compare by their own equality.
        return Normalize(left).SequenceEqual(Normalize(right));
    }

    /// <summary>
    /// Characters of text the body carries, which is all an engine's plain-text limit can be
    /// measured against. Parts other than text count for nothing here.
    /// </summary>
    public static int TextLength(IEnumerable<CommentBodyPart> parts)
    {
        // Measured after normalising, so empty text parts and splits change nothing; a body with
        // no text measures 0.
        return Normalize(parts).OfType<CommentBodyPart.Text>().Sum(text => text.Value.Length);
    }

    /// <summary>
    /// The nodes a block element takes to store: one for the element and one for its
    /// paragraph. A part that is not text is that same shape however many elements it
    /// spells; a newline in text starts a new element and paragraph, so a run of lines is
    /// not one paragraph of text but one paragraph per line, and an empty line stores no
    /// content of its own.
    /// </summary>
    public static int NodeCount(IEnumerable<CommentBodyPart> parts)
    {
        // Running total across closed paragraphs; paragraphContent counts what the current, still
        // open paragraph holds.
        int count = 0;
        int paragraphContent = 0;

        void Close()
        {
            // One node for the element, one for its paragraph, and the paragraph holds at
            // least the line break that heads it however much of it is empty.
            count += 1 + Math.Max(paragraphContent, 1);
            paragraphContent = 0;
        }

        foreach (CommentBodyPart part in Normalize(parts))
        {
            if (part is CommentBodyPart.Text text)
            {
                // Split keeps empty pieces, so "a\n\nb" gives three lines, closes twice and counts
                // an empty middle paragraph at its minimum of one.
                string[] lines = text.Value.Split('\n');

                for (int i = 0; i < lines.Length; i++)
                {
                    // Only a newline closes a paragraph, so text either side of a non-text part
                    // lands in the same paragraph.
                    if (i > 0) Close();
                    if (lines[i].Length > 0) paragraphContent++;
                }
            }
            else
            {
                // A non-text part counts as one piece of content however much it holds.
                paragraphContent++;
            }
        }

        // The last paragraph is always closed, so even an empty body counts 2: one element and one
        // paragraph. "a\nb" counts 4.
        Close();
        return count;
    }
}

/// <summary>
/// Comments are one level deep, like every mainstream comment system (YouTube, Slack,
/// Google Sheets): a reply is addressed to a top-level comment and may not itself carry
/// replies.
///
/// Discussion has no ordering contract, and tags that need one are out of scope. So the
/// native order is the one the engine lists in, and that is all either side owes.
///
/// A listing is either complete, or it says it is not. A listing the adapter cannot reach
/// must not arrive as an empty one: the merge would read that as every native comment
/// having been deleted, answer with tombstones, and cancel every row-scoped attachment
/// under the entries.
/// </summary>
public abstract class CommentListing
{
    /// <summary>
    /// The private constructor limits subclasses to the nested Complete and Unknown, so IsComplete
    /// cannot be answered any other way.
    /// </summary>
    private CommentListing()
    {
    }

    /// <summary>
    /// True when this is every native comment the entry has. The merge may tombstone what
    /// is absent from it; it may not, when this is false.
    /// </summary>
    public abstract bool IsComplete { get; }

    /// <summary>Every comment the entry has.</summary>
    public sealed class Complete : CommentListing
    {
        public Complete(IEnumerable<NativeComment> items)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            // Copied once so the checks and Items see the same sequence even when the source is
            // lazy or changes later.
            List<NativeComment> listed = items.ToList();

            if (listed.Any(item => item == null))
                throw new ArgumentException("A listing holds no null comment.", nameof(items));

            // Native ids match ordinally, so ids that differ only in case are two comments.
            Dictionary<string, NativeComment> byId = new(StringComparer.Ordinal);
            foreach (NativeComment comment in listed)
            {
                // A duplicate is refused rather than collapsed, since keeping either copy would be
                // a guess about which the engine holds.
                if (byId.ContainsKey(comment.NativeId))
                {
                    throw new ArgumentException(
                        "A listing holds each native comment once; " + comment.NativeId +
                        " is there twice.",
                        nameof(items));
                }

                byId.Add(comment.NativeId, comment);
            }

            // A complete listing holds the top-level comments and their replies held
            // together, so neither side ever has to fetch a reply's parent separately.
            foreach (NativeComment reply in listed.Where(item => item.IsReply))
            {
                // ParentNativeId is not null here because IsReply guarantees it. A missing parent
                // fails the whole listing rather than leaving an orphan reply.
                if (!byId.TryGetValue(reply.ParentNativeId!, out NativeComment? parent))
                {
                    throw new ArgumentException(
                        "A complete listing holds every reply's parent; " +
                        reply.ParentNativeId + " is missing.",
                        nameof(items));
                }

                // Depth is only checkable here, since a single NativeComment cannot see its
                // parent; this is what holds threads to one level.
                if (parent.IsReply)
                {
                    throw new ArgumentException(
                        "Threads are one level deep; " + reply.NativeId + " replies to a reply.",
                        nameof(items));
                }
            }

            // Items keeps the engine's listing order, the only order either side owes.
            Items = listed.AsReadOnly();
        }

        public override bool IsComplete => true;

        public IReadOnlyList<NativeComment> Items { get; }
    }

    /// <summary>A listing that could not be had, and why.</summary>
    public sealed class Unknown : CommentListing
    {
        public Unknown(CommentListingUnknownReason reason, string message)
        {
            // A cast from an unnamed number is refused, so every Unknown carries a reason callers
            // can switch on.
            if (!Enum.IsDefined(typeof(CommentListingUnknownReason), reason))
                throw new ArgumentOutOfRangeException(nameof(reason));
            if (string.IsNullOrWhiteSpace(message))
                throw new ArgumentException("An unknown listing says why.", nameof(message));

            Reason = reason;
            Message = message;
        }

        public override bool IsComplete => false;

        public CommentListingUnknownReason Reason { get; }

        public string Message { get; }
    }
}

/// <summary>
/// What a comment read is for, which decides who it may be given to. A read either happens
/// as somebody, or it happens as Ixrovik serving the person named on an entitled review
/// link.
///
/// A link alone decides nothing: a person who already holds role permission returns through
/// a review link as themselves, unchanged, so the role answer still applies and no grant
/// comes into it.
///
/// A guest carries a grant covering the comments on the one entry being decided.
/// </summary>
public abstract class CommentReadAuthority
{
    private CommentReadAuthority()
    {
    }

    public abstract CommentReadAuthorityKind Kind { get; }

    /// <summary>
    /// A person reads as themselves.
    /// </summary>
    public static CommentReadAuthority ForPerson(ActingSubject person)
    {
        return new PersonAuthority(person);
    }

    /// <summary>
    /// A person who holds no role on the entry, reading through an entitled review link.
    /// </summary>
    public static CommentReadAuthority ForReviewGuest(ReviewGuestCommentGrant grant)
    {
        return new ReviewGuestAuthority(grant);
    }

    /// <summary>
    /// Ixrovik's own standing. Anything that runs with no person present acts as the
    /// service itself, never as a reader.
    /// </summary>
    public static CommentReadAuthority Mount { get; } = new MountAuthority();

    public sealed class PersonAuthority : CommentReadAuthority
    {
        internal PersonAuthority(ActingSubject person)
        {
            if (person == null) throw new ArgumentNullException(nameof(person));
            // Only a person subject with a subject id reads as themselves; other subjects use
            // Mount or a review grant.
            if (person.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(person.SubjectId))
                throw new ArgumentException(
                    "A person read authority needs a person subject with a subject id.", nameof(person));

            Person = person;
        }

        public override CommentReadAuthorityKind Kind => CommentReadAuthorityKind.Person;

        public ActingSubject Person { get; }
    }

    public sealed class MountAuthority : CommentReadAuthority
    {
        internal MountAuthority()
        {
        }

        public override CommentReadAuthorityKind Kind => CommentReadAuthorityKind.Mount;
    }

    public sealed class ReviewGuestAuthority : CommentReadAuthority
    {
        internal ReviewGuestAuthority(ReviewGuestCommentGrant grant)
        {
            // A guest read always holds a grant, so it is never without a limit on what it may
            // see.
            Grant = grant ?? throw new ArgumentNullException(nameof(grant));
        }

        public override CommentReadAuthorityKind Kind => CommentReadAuthorityKind.ReviewGuest;

        public ReviewGuestCommentGrant Grant { get; }
    }
}

public abstract class ReviewGuestCommentGrant
{
    private protected ReviewGuestCommentGrant(ContentRef reviewedPage, ContentRef entry)
    {
        ReviewedPage = reviewedPage ?? throw new ArgumentNullException(nameof(reviewedPage));
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));

        // Store ids compare ordinally, so a grant cannot reach across stores even by a case
        // difference.
        if (!string.Equals(reviewedPage.StoreId, entry.StoreId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A review grant covers entries of the reviewed page's own store only.",
                nameof(entry));
        }
    }

    public ContentRef ReviewedPage { get; }

    public ContentRef Entry { get; }

    /// <summary>
    /// A guest may read the comments on the one entry the grant names. A comment may not
    /// move between entries, nor may a grant be swapped to another article.
    /// </summary>
    public bool Covers(ContentRef entry)
    {
        // A null entry is covered by nothing. The store and item must both match, so one grant
        // opens exactly one entry.
        return entry != null &&
               string.Equals(entry.StoreId, Entry.StoreId, StringComparison.Ordinal) &&
               entry.ItemId == Entry.ItemId;
    }
}

/*
 * Tests CommentIntentReconciliation, which matches pending comment intents against a fresh listing
 * of native comments. A candidate must be new, unknown, top-level and by the intent's author. A
 * plan adopts a comment only when a single intent and a single comment match, and reports the
 * remaining candidates as withheld.
 */
using Ixrovik.Content;
using Ixrovik.Extensions.Comments;
using Ixrovik.Reviews;
using Xunit;

namespace Ixrovik.Tests.Tasks;

public class CommentIntentReconciliationTests
{
    private static readonly DateTimeOffset At = new(2026, 5, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a listed native comment with one text part, an active status and a linked person as
    /// author; a parent id makes it a reply.
    /// </summary>
    private static NativeComment Listed(string id, string author, string text, string parent = null)
        => new(id, parent, null, new[] { new CommentBodyPart.Text(text) }, CommentStatus.Active, null,
            CommentAuthor.LinkedPerson(new ActingSubject(ActingSubjectKind.Person, author, author)), At, At, 1);

    private static OpenCommentIntent Intent(string author, string text, params string[] before)
        => new(new Comment { Id = Guid.NewGuid() },
            new NativeCommentRequestRecord
            {
                AuthorSubjectId = author,
                Body = new List<NativeCommentBodyPartRecord> { new() { Kind = "text", Value = text } },
            },
            before);

    [Fact]
    public void CandidatesAreNewUnknownCommentsOfTheSameAuthorAndPlace()
    {
        var intent = Intent("anna", "Fix the title", "old");
        var listing = new[]
        {
            Listed("old", "anna", "Fix the title"),
            Listed("mirrored", "anna", "Fix the title"),
            Listed("other-author", "ben", "Fix the title"),
            Listed("reply", "anna", "Fix the title", parent: "old"),
            Listed("new", "anna", "Something else"),
        };

        // Only "new" survives. "old" is among the intent's earlier ids, "mirrored" is already
        // known, one has another author and one is a reply. The text need not match for a comment
        // to be a candidate.
        var candidates = CommentIntentReconciliation.CandidatesOf(intent, listing, new HashSet<string> { "mirrored" });

        Assert.Equal("new", Assert.Single(candidates).NativeId);
    }

    [Fact]
    public void AnIntentIsAdoptedByItsOneMatchingCandidateAndOtherCandidatesAreWithheld()
    {
        var adopted = Intent("anna", "Fix the title");
        var unmatched = Intent("ben", "Check the date");
        var listing = new[] { Listed("a1", "anna", "Fix the title"), Listed("b1", "ben", "Checked"), Listed("c1", "carl", "Hi") };

        var plan = CommentIntentReconciliation.Plan(new[] { adopted, unmatched }, listing, new HashSet<string>());

        Assert.Equal("a1", Assert.Single(plan.Adoptions).Value.NativeId);
        Assert.Equal(adopted.Id, plan.Adoptions.Keys.Single());
        // b1 is a candidate for the second intent by author, but its text differs, so nothing is
        // adopted and b1 is withheld. c1 fits no intent's author and is not reported.
        Assert.Equal(new[] { "b1" }, plan.Withheld);
    }

    [Fact]
    public void TwoIntentsMatchingOneCommentAdoptNeitherAndWithholdIt()
    {
        var first = Intent("anna", "Same text");
        var second = Intent("anna", "Same text");

        var plan = CommentIntentReconciliation.Plan(new[] { first, second }, new[] { Listed("x", "anna", "Same text") }, new HashSet<string>());

        // One comment matching two identical intents is ambiguous, so neither intent adopts it.
        Assert.Empty(plan.Adoptions);
        Assert.Equal(new[] { "x" }, plan.Withheld);
    }
}

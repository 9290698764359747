/*
 * Checks how ContentWriteFailureResponse.From turns each content write exception into a status
 * code, a reason and a summary. It also covers how a consent request carries the changes to
 * discard and the question to ask, and how KindOf reads a change kind name back into the enum.
 */
using Ixrovik.Content;
using Ixrovik.Models;
using Xunit;

namespace Ixrovik.Tests.Controllers;

/// <summary>
/// How a refused or failed content write answers the editor: its status, its reason, and the
/// changes a consent request names.
/// </summary>
public class ContentWriteFailureResponseTests
{
    [Fact]
    public void AConsentRequestAnswersConflictWithTheChangesToConfirm()
    {
        var confirm = new UndoConfirmationRequiredException(true, "undo",
            new[] { new DiscardedChange(DiscardedChangeKind.MovedElsewhere, "c1", " ") }, "Confirm first");

        var response = ContentWriteFailureResponse.From(confirm);
        // The question passed here is the one the response's Question reports afterwards.
        response.NameChangedBy(new() { new UndoConfirmationAuthor { User = "ann" } }, "Discard?");

        Assert.Equal(409, response.StatusCode);
        Assert.Equal("undo-confirmation-required", response.Reason);
        // The kind is written as a camel-case name and the blank state comes back as null. KindOf
        // maps the written name back to the same enum value.
        var change = Assert.Single(response.Changes);
        Assert.Equal("movedElsewhere", change.Kind);
        Assert.Null(change.State);
        Assert.Equal(DiscardedChangeKind.MovedElsewhere, ContentWriteFailureResponse.KindOf(change.Kind));
        Assert.Equal("Discard?", response.Question);
    }

    [Fact]
    public void EachFailureKeepsItsMessageUnderItsOwnStatus()
    {
        Assert.Equal(403, ContentWriteFailureResponse.From(new ContentReadOnlyException("locked")).StatusCode);
        var conflict = ContentWriteFailureResponse.From(new ContentRevisionConflictException());
        Assert.Equal((409, "revision-conflict"), (conflict.StatusCode, conflict.Reason));
        // An exception with no dedicated mapping answers 500 and keeps its own message as the
        // summary.
        var unknown = ContentWriteFailureResponse.From(new ContentWriteException("disk full"));
        Assert.Equal((500, "disk full"), (unknown.StatusCode, unknown.Summary));
    }

    /// <summary>
    /// Names match after trimming and regardless of case. Numeric text, unknown names and null all
    /// give null.
    /// </summary>
    [Theory]
    [InlineData("contentchanged", DiscardedChangeKind.ContentChanged)]
    [InlineData(" Reordered ", DiscardedChangeKind.Reordered)]
    [InlineData("1", null)]
    [InlineData("deleted", null)]
    [InlineData(null, null)]
    public void OnlyNamedChangeKindsAreRead(string kind, DiscardedChangeKind? expected)
    {
        Assert.Equal(expected, ContentWriteFailureResponse.KindOf(kind));
    }
}

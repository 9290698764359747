using System.Collections.ObjectModel;
using Ixrovik.Content;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Utils;

namespace Ixrovik.Operations;

/// <summary>
/// One page write that deletes datasource leaves: the page's new layout, conditional on the page's
/// revision, together with each leaf deletion in the same store.
/// </summary>
public sealed class ContentLayoutLeafDeleteRequest
{
    private readonly LayoutDocument _layout;

    public ContentLayoutLeafDeleteRequest(ContentEditCoordinate pageCoordinate, LayoutDocument layout, string expectedPageRevision, IEnumerable<ContentLayoutLeafDeleteParticipant> deletes)
    {
        PageCoordinate = pageCoordinate ?? throw new ArgumentNullException(nameof(pageCoordinate));
        if (string.IsNullOrWhiteSpace(expectedPageRevision)) throw new ContentRevisionRequiredException();
        ExpectedPageRevision = expectedPageRevision;
        var participants = (deletes ?? throw new ArgumentNullException(nameof(deletes))).ToArray();
        if (participants.Any(value => value is null)) throw new ArgumentException("A leaf deletion cannot be null.", nameof(deletes));
        Deletes = new ReadOnlyCollection<ContentLayoutLeafDeleteParticipant>(participants);
        // The layout is copied on the way in and on every read, so later edits to either
        // caller's instance never reach the stored request.
        _layout = LayoutDocumentCopies.CopyLayout(layout ?? throw new ArgumentNullException(nameof(layout)));
    }

    public ContentEditCoordinate PageCoordinate { get; }

    /// <summary>Each read returns a fresh copy.</summary>
    public LayoutDocument Layout => LayoutDocumentCopies.CopyLayout(_layout);
    public string ExpectedPageRevision { get; }
    public IReadOnlyList<ContentLayoutLeafDeleteParticipant> Deletes { get; }
}

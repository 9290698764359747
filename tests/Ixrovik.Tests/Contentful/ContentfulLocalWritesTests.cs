/*
 * Tests ContentfulLocalWrites, a journal of this side's writes keyed by entry id. Each note holds
 * the written version, the writer and the document, and is dropped once the space reports that
 * version or a later one.
 */
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.ReadAuthority;
using Xunit;

namespace Ixrovik.Tests.Contentful;

public class ContentfulLocalWritesTests
{
    private static readonly ActingSubject Editor = new(ActingSubjectKind.Person, "u-1", "editor");

    private static CmaEntry Answer(int version) => new(version, new JsonObject { ["title"] = new JsonObject { ["en-US"] = "T" } });

    [Fact]
    public void WrittenEntryStandsUntilTheSpaceReachesItsVersion()
    {
        var journal = new ContentfulLocalWrites(requiresLinkedUserAttribution: true);
        // The content type id "page" is set into the noted document's sys.contentType link, and
        // the version 6 is taken from the answer.
        journal.NoteWritten("e1", Answer(6), "page", new CmaCallContext(Editor));

        var note = Assert.Single(journal.Notes());
        Assert.Equal(Editor, note.Writer);
        Assert.Equal("page", note.Document["sys"]!["contentType"]!["sys"]!["id"]!.GetValue<string>());
        Assert.Equal(6, journal.WrittenVersionOf("e1"));

        // A space at version 5 is still behind the written version 6, so the note stands. At 6 it
        // is dropped, and WrittenVersionOf returns null.
        journal.NoteSpaceMovedPast("e1", 5);
        Assert.Single(journal.Notes());

        journal.NoteSpaceMovedPast("e1", 6);
        Assert.Empty(journal.Notes());
        Assert.Null(journal.WrittenVersionOf("e1"));
    }

    [Fact]
    public void ServiceMountWritesAreNotAttributedAndOpaqueWritesDropEveryNote()
    {
        var journal = new ContentfulLocalWrites(requiresLinkedUserAttribution: false);
        // Without linked-user attribution the writer is noted as Unknown, even though the call
        // context names Editor.
        journal.NoteWritten("e1", Answer(2), null, new CmaCallContext(Editor));
        journal.NoteDeleted("e2", new CmaCallContext(Editor));

        Assert.All(journal.Notes(), note => Assert.Equal(ActingSubject.Unknown, note.Writer));
        // Notes keep the order in which they were made, so the delete of e2 comes second.
        Assert.True(journal.Notes()[1].Deleted);

        // A write whose effect the journal cannot track clears every note, including the delete.
        journal.NoteOpaqueWrite();
        Assert.Empty(journal.Notes());
    }
}

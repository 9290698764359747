using System.Text.Json.Nodes;
using Ixrovik.Content;

namespace Ixrovik.Contentful.ReadAuthority
{
    /// <summary>One journal entry.</summary>
    internal sealed record ContentfulJournalNote(
        string EntryId,
        bool Deleted,
        int Version,
        JsonObject Document,
        ActingSubject Writer,
        string WriterCredential,
        System.DateTimeOffset NotedUtc,
        JsonObject Fields = null);
}

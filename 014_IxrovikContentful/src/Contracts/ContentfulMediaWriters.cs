using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cma;
using Ixrovik.Security;

namespace Ixrovik.Contentful.Contracts;

/// <summary>The media-write seats: the mount whose gateway uploads go through, and the Actor
/// those calls carry.</summary>
/// <remarks>Without a mount, the store takes no uploads.</remarks>
public sealed record ContentfulMediaWriters(IContentfulMountAccessor? Mount,
                                            Func<ActingSubject>? Actor)
{
    /// <summary>
    /// Only the mount decides; an Actor without a mount still takes no uploads, and a mount without
    /// an Actor still does.
    /// </summary>
    public bool TakesUploads => Mount is not null;
}

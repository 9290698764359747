namespace Ixrovik.Server.RenderingHosts;

/// <param name="ExpectedRevision">The revision the editor was editing. The store is consulted again at this moment; if it has moved on, the delete is refused and the editor is told to reload.</param>
internal sealed record RenderingHostDeleteRequest(int ExpectedRevision);

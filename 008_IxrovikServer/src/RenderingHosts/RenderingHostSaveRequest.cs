namespace Ixrovik.Server.RenderingHosts;

/// <summary>
///     Everything the administration surface may send for a rendering head: the head itself,
///     the revision it was editing, and optionally its secret and preview key.
/// </summary>
/// <param name="ExpectedRevision">
///     The revision the editor was editing. The store is consulted again at this moment; if it
///     has moved on, the write is refused and the editor is told to reload.
/// </param>
/// <param name="EditorSecret">
///     New for this save. Persisted on a create or on the first set, and compared thereafter;
///     omitted or blank once it exists means "keep the stored one" and an incorrect value is
///     refused without a write. The editor holds it only because someone typed it this once.
/// </param>
/// <param name="PreviewKey">
///     The same semantics as <paramref name="EditorSecret" />, for the key used to request
///     previews.
/// </param>
internal sealed record RenderingHostSaveRequest(
    RenderingHostSettings Head,
    int? ExpectedRevision,
    string? EditorSecret = null,
    string? PreviewKey = null);

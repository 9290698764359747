namespace Ixrovik.Server.Canvas;

/// <summary>
/// Phase 8.5.13: Request record for a live rendered-marker occurrence.
/// </summary>
internal sealed record RenderedMarker(string EntityKind, string EntityKey, string Field, string Locale);

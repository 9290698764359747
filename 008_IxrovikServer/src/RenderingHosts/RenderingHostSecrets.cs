namespace Ixrovik.Server.RenderingHosts;

/// <summary>The secrets of a rendering head; null or empty means none is set.</summary>
internal sealed record RenderingHostSecrets(string? EditorSecret, string? PreviewKey);

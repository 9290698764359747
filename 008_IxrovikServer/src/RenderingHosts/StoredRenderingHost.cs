namespace Ixrovik.Server.RenderingHosts;

/// <summary>A rendering head as stored: its settings, its secrets and the revision a write must name.</summary>
internal sealed record StoredRenderingHost(
    RenderingHostSettings Settings,
    RenderingHostSecrets Secrets,
    int Revision,
    DateTime UpdatedAtUtc);

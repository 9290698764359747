namespace Ixrovik.Server.RenderingHosts;

/// <summary>
///     A rendering head as the administrator authors it: everything but its secrets, which travel
///     apart in <see cref="RenderingHostSecrets" /> so a view of the head never carries them.
/// </summary>
internal sealed record RenderingHostSettings
{
    public string Name { get; init; } = "";
    public string Url { get; init; } = "";
    public string? Mode { get; init; }
    public IReadOnlyList<string> Sites { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Types { get; init; } = Array.Empty<string>();
    public string? Route { get; init; }
    public string? SourcePath { get; init; }
    public bool PreviewTicket { get; init; }
    public IReadOnlyList<string> PreviewStores { get; init; } = Array.Empty<string>();
    public string? MountKey { get; init; }
    public string? PublicOrigin { get; init; }
}

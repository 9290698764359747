using Ixrovik.Settings;

namespace Ixrovik.UrlProviders;

/// <summary>Re-implements the retained rendering-host registry through native settings and IIS.</summary>
public interface IRenderingHostRegistry
{
    IReadOnlyList<RenderingHostEntry> GetEntries();
    RenderingHostEntry? FindByName(string name);
    /// <summary>
    /// Candidates are site names to try; null entries are allowed.
    /// </summary>
    RenderingHostEntry? FindBySite(params string?[] siteNameCandidates);
}

public enum RenderingHostMode
{
    /// <summary>
    /// Explicit values keep the stored and serialized numbers stable, so do not reorder these
    /// members.
    /// </summary>
    Proxy = 0,
    Direct = 1,
}

namespace Ixrovik.Renderings;

/// <summary>
/// Outcome of the AI check of a rendering.
/// </summary>
public enum RenderingAiCheckStatus
{
    /// <summary>
    /// Unavailable means no check could run, which differs from Failed.
    /// </summary>
    Checked,
    Unavailable,
    Failed
}

using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Users;

namespace Ixrovik.Ai;

/// <summary>
/// Resolves the rendering-host and device/site-derived context for a capture target.
///
/// Extracted from the ad-hoc block the legacy <c>EditorAPI.CreateExecutionContext</c>
/// carried inline; behavior is unchanged. The session-pin invariant is explicit:
/// when <see cref="CapturePageTargetContext.TargetSession"/> is pinned, every read and
/// write uses that exact session and never falls back to the ambient
/// current-session accessor.
/// </summary>
public interface IRenderingHostSourceContextService
{
    /// <summary>
    /// When TargetSession is pinned, every read and write uses that session and never the ambient
    /// current session.
    /// </summary>
    RenderingHostSourceContext Resolve(CapturePageTargetContext targetContext);
}

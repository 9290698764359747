namespace Ixrovik.Ai;

/// <summary>
/// Infrastructure filesystem-access allowance sources whose scope is derived from
/// runtime state rather than stored as a static <c>AgentFilesystemAccess</c> row.
/// The value is persisted to <c>AgentAllowance.RefId</c> so an operator can still
/// trace the reason a grant exists even though no configuration row backs it.
/// </summary>
public static class DynamicAllowanceSources
{
    /// <summary>
    /// Scopes are the container roots of storage projections mounted for capture
    /// workers. Sources are scoped by kind so additional dynamic roots can be added
    /// without overloading the rendering-host value.
    /// </summary>
    public const string RenderingHostSourcePrefix = "dynamic:rendering-host-source";

    /// <summary>
    /// Pre-prefix source name used by the original rendering-host-source dynamic
    /// grant. Retained as a single-item compatibility alias — those grants are purged
    /// on startup and replaced by prefixed multi-mount sources.
    /// </summary>
    public const string RenderingHostSource = RenderingHostSourcePrefix;
}

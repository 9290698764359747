using System.Collections.Generic;
using Ixrovik.Content;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Default-empty requirement surface shared by the per-tool function classes
/// (defined alongside the tools themselves) and the admin execution planner.
///
/// Provider requirements remain Operations/string where the configured tool
/// requirement surface still exposes them: folder-backed tools depend on
/// IStorageService only because operator-visible tool settings still use the
/// Operations.DependencyToken surface (ToolRequirement.Provider is a string).
///
/// Content-provider capability requirements use the typed
/// Ixrovik.Content.ContentCapability surface — tools no longer list
/// string-based ContentProvider entries.
/// </summary>
public interface IAgentToolRequirements
{
    /// <summary>
    /// Provider requirement stays a string because tool settings expose ToolRequirement.Provider as
    /// a string.
    /// </summary>
    string RequiredProvider { get; }

    /// <summary>
    /// Typed content capabilities the tool needs; empty by default.
    /// </summary>
    IReadOnlyList<ContentCapability> RequiredCapabilities { get; }
}

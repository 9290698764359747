using Ixrovik.Models;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Shapes the context an agent's prompt is built from: the editor's own projection (where the
/// conversation started and what the editor currently shows) is left out when the profile does
/// not include editor context.
/// </summary>
public static class AgentEditorContextPromptFilter
{
    /// <summary>
    /// The context unchanged when editor context is included; otherwise a copy without its
    /// editor sources. The given context is never changed.
    /// </summary>
    public static AgentContextData Apply(AgentContextData context, bool includeEditorContext)
    {
        if (context == null || includeEditorContext || context.EditorContext == null)
        {
            return context;
        }

        return new AgentContextData
        {
            CurrentItemRef = context.CurrentItemRef,
            SelectedText = context.SelectedText,
            Items = context.Items,
            CurrentItemId = context.CurrentItemId,
            Components = context.Components,
            Field = context.Field,
            Comment = context.Comment,
            ActiveWorkspace = context.ActiveWorkspace,
            HasPageLoaded = context.HasPageLoaded,
            EditorContext = null,
            AdditionalData = context.AdditionalData,
            ChildAgents = context.ChildAgents
        };
    }
}

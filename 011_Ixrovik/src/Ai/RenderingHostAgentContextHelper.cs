/*
 * Finds the page a capture should target from the agent's context. It tries, in order, the live
 * context itself, the editor snapshot currently being viewed, and the snapshot the session started
 * from, and returns the first non-null result. Snapshots are copied into a fresh AgentContextData
 * so the same BrowserBoundCaptureSupport builder handles all three.
 */
using Ixrovik.Models;

namespace Ixrovik.Ai
{
    internal static class RenderingHostAgentContextHelper
    {
        public static CapturePageTargetContext BuildTargetContext(AgentContextData context)
        {
            return BrowserBoundCaptureSupport.BuildTargetContext(context)
                ?? BuildTargetContext(context?.EditorContext?.CurrentlyViewing)
                ?? BuildTargetContext(context?.EditorContext?.StartedFrom);
        }

        private static CapturePageTargetContext BuildTargetContext(AgentEditorContextSnapshot snapshot)
        {
            return snapshot == null
                ? null
                : BrowserBoundCaptureSupport.BuildTargetContext(new AgentContextData
                {
                    SelectedText = snapshot.SelectedText,
                    Items = snapshot.Items,
                    CurrentItemId = snapshot.CurrentItemId,
                    CurrentItemRef = snapshot.CurrentItemRef,
                    Components = snapshot.Components,
                    Field = snapshot.Field,
                    ActiveWorkspace = snapshot.ActiveWorkspace,
                    HasPageLoaded = snapshot.HasPageLoaded
                });
        }
    }
}

/*
 * Treats a Sitecore item as a JavaScript tool when its template ID matches, or otherwise when it
 * has a Script, Schema or Approval Script field; null is never a tool.
 */
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.Ai.Functions
{
    internal static class JavaScriptToolItemHelper
    {
        internal static readonly ID JavaScriptToolTemplateId = ID.Parse("{9824E63B-B319-467B-BE47-604B111F626F}");

        public static bool IsJavaScriptToolItem(Item toolItem)
        {
            if (toolItem == null)
            {
                return false;
            }

            if (toolItem.TemplateID == JavaScriptToolTemplateId)
            {
                return true;
            }

            return toolItem.Fields["Script"] != null
                || toolItem.Fields["Schema"] != null
                || toolItem.Fields["Approval Script"] != null;
        }
    }
}

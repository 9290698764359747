using System;
using System.Linq;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    // Allows a target only when it is a local data source of a selected component on the page open in the
    // editor workspace, in the same database as that page, so a data source on a different page, store,
    // language or version is not within the prompted scope.
    internal static class SelectedComponentEditScope
    {
        public static bool IsAllowed(
            AgentContextData context,
            ItemDescriptor target,
            Func<ComponentContext, System.Collections.Generic.IEnumerable<ItemDescriptor>> resolveLocalDataSources)
        {
            var viewing = context?.EditorContext?.CurrentlyViewing;
            // Allows nothing unless a page has loaded in the 'editor' workspace and the list of
            // selected components exists.
            if (target == null || viewing?.Components == null || !(viewing.HasPageLoaded ?? false) ||
                !string.Equals(viewing.ActiveWorkspace, "editor", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            foreach (var selected in viewing.Components)
            {
                // Only a coordinate of version 1 can be compared; without one, every selected
                // component is skipped and the method returns false.
                if (viewing.CurrentItemRef is not { CoordinateVersion: 1 } ||
                    !AgentContextCoordinates.Same(selected?.PageItem, viewing.CurrentItemRef))
                {
                    continue;
                }
                var datasources = resolveLocalDataSources(selected);
                if (datasources != null && datasources.Any(datasource =>
                    AgentContextCoordinates.Same(target, datasource) &&
                    datasource.Database == selected.PageItem.Database))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

/*
 * Gathers every rendering component on a page into one flat list for embedding. It asks the
 * factory for the page's component provider, takes the components in its root placeholders, walks
 * nested placeholders depth-first, then adds any missing ancestors of the root components. Without
 * a page item, a factory or a provider, the list comes back empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Sitecore.Data.Items;

namespace Ixrovik.Services;

public static class PageEmbeddingComponentsCollector
{
    public static List<ComponentData> CollectFlatComponents(Item pageItem, ComponentsProviderFactory componentsProviderFactory, SchemaFactory schemaFactory, PageSchema pageSchema = null)
    {
        var flatList = new List<ComponentData>();
        if (pageItem == null || componentsProviderFactory == null)
        {
            return flatList;
        }

        var targetComponentsProvider = componentsProviderFactory.GetProviderForPageItem(pageItem);

        var rootComponents = new List<ComponentData>();
        if (targetComponentsProvider != null)
        {
            var placeholders = targetComponentsProvider.GetRootPlaceholders();
            // An explicit schema wins; otherwise one is looked up from the parent item and the
            // page template, and a missing schema factory leaves it null.
            var schema = pageSchema ?? schemaFactory?.GetPageSchema(pageItem.Parent, pageItem.TemplateID);
            // Prefer the schema-declared root placeholders when any of them are present.
            List<string> orderedPlaceholders = placeholders;
            var contentPlaceholders = schema?.Placeholders;
            if (contentPlaceholders != null)
            {
                // Provider order is kept and names match exactly and case-sensitively; for
                // placeholders [main, header] and schema names [main], only main is read, but if
                // no name matches, every root placeholder is used.
                var preferred = placeholders
                    .Where(p => contentPlaceholders.Any(x => string.Equals(p, x.Name)))
                    .ToList();
                if (preferred.Count > 0)
                {
                    orderedPlaceholders = preferred;
                }
            }

            rootComponents = orderedPlaceholders.SelectMany(x => targetComponentsProvider.GetComponents(x)).ToList();
        }

        var components = new List<ComponentData>();
        if (targetComponentsProvider != null)
        {
            // Recursively get all components and flatten the list
            FlattenComponentList(rootComponents, components, targetComponentsProvider);
            foreach (var component in rootComponents)
            {
                EnsureParents(component, components, targetComponentsProvider);
            }
        }
        else
        {
            components.AddRange(rootComponents);
        }

        return components;
    }

    // Helper method to flatten the component list
    private static void FlattenComponentList(List<ComponentData> components, List<ComponentData> flatList, IComponentsProvider componentsProvider)
    {
        // Depth-first pre-order: each component is added before the components in its own
        // placeholders, so a parent always precedes its nested children. No duplicate check is
        // made here.
        foreach (var component in components)
        {
            flatList.Add(component);
            // Recursively process nested components
            foreach (var childPlaceholder in componentsProvider.GetPlaceholders(component.Id))
            {
                var nestedComponents = componentsProvider.GetComponents(childPlaceholder);
                FlattenComponentList(nestedComponents, flatList, componentsProvider);
            }
        }
    }

    /// <summary>
    /// Climbs through GetParentComponent until there is no parent, appending each ancestor whose Id
    /// is not yet in the list; ancestors already present are still climbed past.
    /// </summary>
    private static void EnsureParents(ComponentData component, List<ComponentData> components, IComponentsProvider componentsProvider)
    {
        var parent = componentsProvider.GetParentComponent(component.Id);
        if (parent != null)
        {
            if (components.All(x => x.Id != parent.Id))
                components.Add(parent);
            EnsureParents(parent, components, componentsProvider);
        }
    }
}

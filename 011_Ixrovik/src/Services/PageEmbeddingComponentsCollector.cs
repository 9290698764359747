/*
 * Gathers a page's components into one flat list. It gets the page's components provider and
 * collects the components of each root placeholder. It then walks every component's placeholders
 * depth-first, emitting each component once. Finally it appends any ancestors of the root
 * components that are not already listed. Components are identified by id with braces trimmed and
 * case ignored during the walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Content;
using Ixrovik.Operations;

namespace Ixrovik.Services
{
    public static class PageEmbeddingComponentsCollector
    {
        public static List<ComponentData> CollectFlatComponents(Ixrovik.Content.ContentItemDescriptor? pageItem, ComponentsProviderFactory? componentsProviderFactory, SchemaFactory? schemaFactory, PageSchema? pageSchema = null)
        {
            // A null page yields an empty list rather than an exception.
            if (pageItem == null)
            {
                return new List<ComponentData>();
            }

            return CollectFlatComponents(
                pageItem.ToContentItemReference(),
                ContractTypes.KeyOf(pageItem.StoreId, pageItem.TemplateId),
                componentsProviderFactory,
                schemaFactory,
                pageSchema);
        }

        public static List<ComponentData> CollectFlatComponents(ContentItemReference? pageReference, string? pageTypeKey, ComponentsProviderFactory? componentsProviderFactory, SchemaFactory? schemaFactory, PageSchema? pageSchema = null)
        {
            var components = new List<ComponentData>();

            // Without a page reference or a provider factory there is nothing to look up, so the
            // list is empty.
            if (pageReference == null || componentsProviderFactory == null)
            {
                return components;
            }

            var targetComponentsProvider = componentsProviderFactory.GetProviderForPage(pageReference);
            var rootComponents = new List<ComponentData>();
            if (targetComponentsProvider != null)
            {
                // A null list of root placeholders is treated as no placeholders.
                rootComponents = (targetComponentsProvider.GetRootPlaceholders() ?? new List<string>())
                    .SelectMany(x => targetComponentsProvider.GetComponents(x))
                    .ToList();
            }

            var flatComponents = new List<ComponentData>();

            if (targetComponentsProvider != null)
            {
                // Flattening starts from the root components, so each root is listed before the
                // components nested under it.
                FlattenComponentList(rootComponents, flatComponents, targetComponentsProvider);

                foreach (var requiredComponent in rootComponents)
                {
                    // Runs after flattening, so any ancestors missing from the list are appended
                    // at its end.
                    EnsureParents(requiredComponent, flatComponents, targetComponentsProvider);
                }
            }
            else
            {
                // With no provider, rootComponents is still the empty list, so this adds nothing.
                flatComponents.AddRange(rootComponents);
            }

            return flatComponents;
        }

        private static void FlattenComponentList(List<ComponentData> components, List<ComponentData> flatList, IComponentsProvider componentsProvider)
        {
            // One visited set is shared by the whole walk, so a component reachable from several
            // placeholders is listed once.
            FlattenComponentList(components, flatList, componentsProvider, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Walks the persisted placeholder graph. Persisted component data is not a hierarchy
        /// and can contain cycles; the traversal must therefore admit each component once.
        /// </summary>
        private static void FlattenComponentList(List<ComponentData> components, List<ComponentData> flatList, IComponentsProvider componentsProvider, HashSet<string> visited)
        {
            foreach (var component in components)
            {
                // When Add returns false the id was already emitted. This stops a cycle such as A
                // → B → A at the second A.
                if (!visited.Add(NormalizeId(component.Id)))
                {
                    continue;
                }

                // Added before its children, so the list is in pre-order.
                flatList.Add(component);
                foreach (var placeholder in componentsProvider.GetPlaceholders(component.Id))
                {
                    FlattenComponentList(componentsProvider.GetComponents(placeholder), flatList, componentsProvider, visited);
                }
            }
        }

        private static void EnsureParents(ComponentData component, List<ComponentData> components, IComponentsProvider componentsProvider)
        {
            // The starting component is seeded into the set, so a parent chain that loops back to
            // it ends the walk.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { NormalizeId(component.Id) };
            var parent = componentsProvider.GetParentComponent(component.Id);

            while (parent != null && visited.Add(NormalizeId(parent.Id)))
            {
                // This check compares raw Id strings exactly. It does not use the brace-trimmed,
                // case-insensitive form that the visited sets use.
                if (components.All(x => x.Id != parent.Id))
                {
                    components.Add(parent);
                }

                parent = componentsProvider.GetParentComponent(parent.Id);
            }
        }

        private static string NormalizeId(string? id)
        {
            // For example, "{ABC}" becomes "ABC", and a null id becomes an empty string.
            return (id ?? string.Empty).Trim('{', '}');
        }
    }
}

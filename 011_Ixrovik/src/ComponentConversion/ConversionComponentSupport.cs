using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.ComponentProviders;
using Ixrovik.Content.Layout.Model;

namespace Ixrovik.ComponentConversion
{
    // Located placement of a component under one provider.
    public sealed class ComponentPlacement
    {
        public string PlaceholderKey { get; set; }
        public int Index { get; set; }
    }

    // A child component in one of a composite's placeholders.
    public sealed class ComponentChild
    {
        public ComponentData Component { get; set; }
        public string PlaceholderKey { get; set; }

        // Base name of the child's own placeholder key (PlaceholderKeyMatcher.GetBaseName), so a composite's
        // children can be re-attached against the converted item's layout tree.
        public string PlaceholderBaseName { get; set; }
    }

    // Shared component reads and live provider operations used by the conversion.
    public static class ConversionComponentSupport
    {
        // A component's type id: its rendering item, else its data source item's template.
        public static Guid GetTypeId(ComponentData component)
        {
            if (component?.RenderingItem != null && component.RenderingItem.Id != Guid.Empty)
            {
                return component.RenderingItem.Id;
            }

            return component?.DataSourceItem?.TemplateId ?? Guid.Empty;
        }

        public static string GetTypeName(ComponentData component)
        {
            if (component?.RenderingItem != null && !string.IsNullOrWhiteSpace(component.RenderingItem.Name))
            {
                return component.RenderingItem.Name;
            }

            // Falls back from rendering name to template name to the component's own type, then to
            // an empty string.
            return component?.DataSourceItem?.TemplateName ?? component?.Type ?? string.Empty;
        }

        // The component's own name: its data source item's name when it has one, otherwise its name.
        public static string GetDisplayName(ComponentData component)
        {
            ContentItemReference dataSource = component?.DataSourceItem;
            if (dataSource != null && !string.IsNullOrWhiteSpace(dataSource.Name))
            {
                return dataSource.Name;
            }

            return component?.Name ?? string.Empty;
        }

        /// <summary>
        /// True only when the component's id equals its data source item's id and it has no
        /// rendering definition.
        /// </summary>
        public static bool IsItemBacked(ComponentData component)
        {
            ContentItemReference dataSource = component?.DataSourceItem;
            return dataSource != null && dataSource.Id != Guid.Empty
                && component.RenderingDefinition == null && SameId(component.Id, dataSource.Id.ToString());
        }

        // True when the component belongs to the shared layout.
        public static bool IsSharedLayout(ComponentData component)
        {
            return component != null && component.LayoutKind == LayoutKind.Shared;
        }

        // True when the component belongs to the final layout.
        public static bool IsFinalLayoutOwned(ComponentData component)
        {
            return component != null && component.LayoutKind == LayoutKind.Final;
        }

        /// <summary>
        /// Ids compare as Guids after stripping braces, so "{A}" and "a" in any case and brace form
        /// match; if either side fails to parse the result is false, even for two equal strings.
        /// </summary>
        public static bool SameId(string left, string right)
        {
            Guid l;
            Guid r;
            return Guid.TryParse((left ?? string.Empty).Trim('{', '}'), out l)
                && Guid.TryParse((right ?? string.Empty).Trim('{', '}'), out r)
                && l == r;
        }

        /// <summary>
        /// An unparseable or null id gives Guid.Empty.
        /// </summary>
        public static Guid ToGuid(string id)
        {
            return Guid.TryParse((id ?? string.Empty).Trim('{', '}'), out Guid guid) ? guid : Guid.Empty;
        }

        // The canonical hyphenated form of a component id, so a comparison or lookup never fails on a brace or
        // case difference between how the provider hands an id back and how the caller holds it.
        public static string NormalizeId(string id)
        {
            Guid guid = ToGuid(id);
            // An id that is not a Guid is returned as it was, so non-Guid ids still compare by
            // their exact text.
            return guid == Guid.Empty ? id : guid.ToString("D");
        }

        // Finds the component's placeholder and index: its own placeholder first, then the placeholders of its
        // parent and the root placeholders, each read once.
        public static ComponentPlacement ResolvePlacement(IComponentsProvider provider, string componentId)
        {
            ComponentData component = provider.GetComponent(componentId);
            if (component == null)
            {
                return null;
            }

            // The placeholder the component reports is tried first because it is usually right and
            // costs one read.
            int own = IndexIn(provider, component.Placeholder, componentId);
            if (own >= 0)
            {
                return new ComponentPlacement { PlaceholderKey = component.Placeholder, Index = own };
            }

            ComponentData parent = provider.GetParentComponent(componentId);
            // A missing parent or a null list both give no parent keys, so only the root
            // placeholders are searched.
            List<string> keys = parent != null ? (provider.GetPlaceholders(parent.Id) ?? new List<string>()) : new List<string>();
            keys.AddRange(provider.GetRootPlaceholders() ?? new List<string>());

            // Keys are searched once each, ignoring case, so a placeholder that is both a parent
            // key and a root key is not read twice.
            foreach (string key in keys.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                int index = IndexIn(provider, key, componentId);
                if (index >= 0)
                {
                    return new ComponentPlacement { PlaceholderKey = key, Index = index };
                }
            }

            return null;
        }

        private static int IndexIn(IComponentsProvider provider, string placeholderKey, string componentId)
        {
            if (string.IsNullOrWhiteSpace(placeholderKey))
            {
                return -1;
            }

            // A provider that throws for one placeholder counts as not found there, so the search
            // moves on to the next key.
            try
            {
                return (provider.GetComponents(placeholderKey) ?? new List<ComponentData>())
                    .FindIndex(c => SameId(c.Id, componentId));
            }
            catch
            {
                return -1;
            }
        }

        // The composite's placeholder children, each once, with the placeholder key it sits in.
        public static List<ComponentChild> GetChildren(IComponentsProvider provider, string componentId)
        {
            List<ComponentChild> children = new List<ComponentChild>();

            List<string> placeholders;
            try
            {
                placeholders = provider.GetPlaceholders(componentId) ?? new List<string>();
            }
            catch
            {
                return children;
            }

            HashSet<Guid> seen = new HashSet<Guid>();
            foreach (string placeholder in placeholders)
            {
                List<ComponentData> components;
                try
                {
                    components = provider.GetComponents(placeholder) ?? new List<ComponentData>();
                }
                catch
                {
                    continue;
                }

                foreach (ComponentData child in components)
                {
                    Guid childId = ToGuid(child.Id);
                    // The composite itself, children with no parseable id, and a child already
                    // seen under an earlier placeholder are all skipped, so each child appears
                    // once, under the first placeholder where it was found.
                    if (childId == Guid.Empty || childId == ToGuid(componentId) || !seen.Add(childId))
                    {
                        continue;
                    }

                    children.Add(new ComponentChild
                    {
                        Component = child,
                        PlaceholderKey = placeholder,
                        PlaceholderBaseName = PlaceholderKeyMatcher.GetBaseName(placeholder),
                    });
                }
            }

            return children;
        }

        // Whether a component type is among the insert options for a placeholder; no options allow any type.
        public static bool IsAllowedIn(IComponentsProvider provider, string placeholderKey, Guid typeId, LayoutMode mode = LayoutMode.Final)
        {
            try
            {
                IList<ComponentType> allowed = provider.GetInsertOptions(new GetInsertOptionsRequest(placeholderKey, mode)) ?? new List<ComponentType>();
                // An empty option list allows any type, but a failed lookup allows none.
                return allowed.Count == 0 || allowed.Any(option => option.Id == typeId);
            }
            catch
            {
                return false;
            }
        }

        // View rendering parameters on disk are stored in query-string form.
        public static Dictionary<string, string> ParseParameters(string parameters)
        {
            // Decoding follows query-string rules, so "a=1&b=x%20y" gives a=1 and b="x y". Pairs
            // without a name are dropped, keys ignore case, and a repeated key keeps the
            // comma-joined values the collection returns.
            System.Collections.Specialized.NameValueCollection pairs = System.Web.HttpUtility.ParseQueryString(parameters ?? string.Empty);
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in pairs.AllKeys.Where(k => !string.IsNullOrWhiteSpace(k)))
            {
                result[key] = pairs[key];
            }

            return result;
        }

        // Unwraps a tracking guard provider to its inner provider.
        public static IComponentsProvider Unwrap(IComponentsProvider provider)
        {
            // Only one layer is removed; a guard wrapping another guard returns the inner guard.
            return provider is EditOperationTrackingGuardComponentsProvider guard ? guard.InnerProvider : provider;
        }

        // Synchronous bridges that block on a task for the conversion's synchronous callers.
        public static T Sync<T>(System.Threading.Tasks.Task<T> task)
        {
            // GetResult rethrows the task's own exception rather than an AggregateException.
            return task.GetAwaiter().GetResult();
        }

        public static void Sync(System.Threading.Tasks.Task task)
        {
            task.GetAwaiter().GetResult();
        }
    }
}

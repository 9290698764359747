using System.Text;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Providers;
using Ixrovik.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Builds the hidden CMS guidance an agent gets before its per-item context: the stores it
/// works in, the configured instructions for their providers, and the roots the item picker
/// may open.
/// </summary>
public static class AgentCmsGuidance
{
    /// <summary>At most this many roots are named on the picker line.</summary>
    private const int MaxPickerRoots = 20;

    /// <summary>
    /// The configured guidance rows; none when no store is registered or reading fails.
    /// </summary>
    public static IReadOnlyList<AgentCmsGuidanceConfig> Rows()
    {
        try
        {
            return ServiceLocator.ServiceProvider?.GetService<IAgentCmsGuidanceStore>()?.GetAll()
                ?? Array.Empty<AgentCmsGuidanceConfig>();
        }
        catch (Exception)
        {
            return Array.Empty<AgentCmsGuidanceConfig>();
        }
    }

    /// <summary>
    /// The content roots of each store in the scope that <paramref name="person"/> may read,
    /// keyed by store id. A store whose roots cannot be listed whole contributes none.
    /// </summary>
    public static Task<IReadOnlyDictionary<string, IReadOnlyList<AgentCmsRoot>>> RootsAsync(
        AgentStoreScope scope, IContentStores stores, ActingSubject person)
    {
        return PersonReadRoute.RunAsync(person, stores, async () =>
        {
            var result = new Dictionary<string, IReadOnlyList<AgentCmsRoot>>(StringComparer.Ordinal);
            if (scope == null || stores == null)
            {
                return (IReadOnlyDictionary<string, IReadOnlyList<AgentCmsRoot>>)result;
            }

            foreach (var store in scope.Stores)
            {
                var backend = stores.Resolve(store.StoreId);
                if (backend?.Browse == null)
                {
                    continue;
                }

                var roots = await ContentModelDocument.RootsOfAsync(backend.Browse, store.StoreId, CancellationToken.None);
                var readable = new List<AgentCmsRoot>();
                foreach (var root in (roots ?? Array.Empty<ContentBrowseRoot>())
                    .Where(r => r != null && r.Kind == ContentBrowseRootKind.Content && !r.IsContainer))
                {
                    var reference = root.Stub.Reference;
                    var locale = !string.IsNullOrWhiteSpace(reference.Locale) ? reference.Locale : backend.DefaultLocale;
                    if (string.IsNullOrWhiteSpace(locale))
                    {
                        continue;
                    }

                    bool mayRead;
                    try
                    {
                        mayRead = backend.Access.MayRead(new ContentRef(store.StoreId, reference.ItemId, locale, VersionSelector.Current));
                    }
                    catch (Exception)
                    {
                        mayRead = false;
                    }

                    if (mayRead)
                    {
                        readable.Add(new AgentCmsRoot
                        {
                            Store = store.StoreId,
                            ItemId = reference.ItemId,
                            Locale = locale,
                            Name = root.Stub.Name,
                            DisplayName = root.Stub.DisplayName
                        });
                    }
                }

                result[store.StoreId] = readable;
            }

            return (IReadOnlyDictionary<string, IReadOnlyList<AgentCmsRoot>>)result;
        });
    }

    /// <summary>
    /// The guidance text and picker line. Rows without a provider apply everywhere; a row naming
    /// a provider applies only when the scope holds a store of that provider. Without a scope
    /// only the general rows apply and no store is named.
    /// </summary>
    public static AgentCmsGuidanceBlock Build(
        AgentStoreScope scope,
        IReadOnlyList<AgentCmsGuidanceConfig> rows,
        ISet<string> availableToolNames,
        IReadOnlyDictionary<string, IReadOnlyList<AgentCmsRoot>> readableRootsByStore,
        ISet<string> loadableToolNames)
    {
        var text = new StringBuilder();
        text.Append("You work on content in a content management system. Use only the tools that are available in this run; do not assume capabilities that no available tool offers.");

        if (scope != null && !scope.IsRefused && scope.Stores.Count > 0)
        {
            text.AppendLine();
            text.Append("Content stores you can work in: ");
            text.Append(string.Join(", ", scope.Stores.Select(store =>
                $"'{store.Name ?? store.StoreId}' (store id '{store.StoreId}'"
                + (string.IsNullOrWhiteSpace(store.ProviderName) ? ")" : $", {store.ProviderName})"))));
            text.Append('.');
            if (scope.StartingStore != null)
            {
                text.Append($" The conversation started in store '{scope.StartingStore.StoreId}'.");
            }
        }

        foreach (var row in rows ?? Array.Empty<AgentCmsGuidanceConfig>())
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Instructions))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(row.Provider) && (scope == null || !scope.HasProvider(row.Provider)))
            {
                continue;
            }

            text.AppendLine();
            text.AppendLine();
            if (!string.IsNullOrWhiteSpace(row.DisplayName))
            {
                text.AppendLine(row.DisplayName + ":");
            }

            text.Append(row.Instructions.Trim());
        }

        return new AgentCmsGuidanceBlock
        {
            Text = text.ToString(),
            PickerRootsLine = PickerRootsLine(readableRootsByStore)
        };
    }

    /// <summary>
    /// Names the roots the item picker may open, as root=GUID parameters; null when there are none.
    /// </summary>
    private static string PickerRootsLine(IReadOnlyDictionary<string, IReadOnlyList<AgentCmsRoot>> readableRootsByStore)
    {
        var roots = (readableRootsByStore?.Values ?? Enumerable.Empty<IReadOnlyList<AgentCmsRoot>>())
            .Where(list => list != null)
            .SelectMany(list => list)
            .Take(MaxPickerRoots)
            .ToList();
        if (roots.Count == 0)
        {
            return null;
        }

        return "Item picker roots: " + string.Join(", ", roots.Select(root =>
            $"{root.DisplayName ?? root.Name} root={root.ItemId:D} (store '{root.Store}')"));
    }
}

/*
 * Answers which content integrations exist, in two ways. GetIntegrations walks every store in the
 * optional store registry and asks each store's integration-description capability for a
 * descriptor. It merges descriptors that share an id into one entry listing every store name, then
 * appends configured integrations whose id was not already seen, and finally appends a single
 * merged runtime entry. DescribeRequestView builds the same kind of list for one given set of
 * store registrations, creating new projections and also combining write permission and roots per
 * store. Apart from the runtime entry, only descriptors of kind "cms" reach either result.
 */
using System.Linq;
using Microsoft.Extensions.Configuration;
using Ixrovik.Extensions.Integrations;
using Ixrovik.Integrations;
using Ixrovik.Providers;

namespace Ixrovik.Server;

public sealed class ContentIntegrationRegistry : IContentIntegrationRegistry
{
    /// <summary>
    /// Read with a default of true, so the runtime entry is shown unless this key is set to false.
    /// </summary>
    internal const string ShowAlpacaRuntimeConfigurationKey = "Ixrovik:ContentIntegrations:ShowAlpacaRuntime";
    internal const string RuntimeCompositeId = "alpaca-runtime";

    private readonly IConfiguration _configuration;
    /// <summary>
    /// Optional; when it is null, GetIntegrations lists only the configured integrations.
    /// </summary>
    private readonly IContentStoreRegistry? _catalog;
    private readonly IEnumerable<IContentIntegrationInfo> _configuredIntegrations;

    public ContentIntegrationRegistry(
        IConfiguration configuration,
        IContentStoreRegistry? catalog = null,
        IEnumerable<IContentIntegrationInfo>? configuredIntegrations = null)
    {
        _configuration = configuration;
        _catalog = catalog;
        _configuredIntegrations = configuredIntegrations ?? [];
    }

    /// <summary>
    /// Results come in this order: cms integrations described by stores, in store order, then
    /// configured cms integrations, then the runtime entry.
    /// </summary>
    public IReadOnlyList<ContentIntegrationDescriptor> GetIntegrations()
    {
        var ordered = new List<ContentIntegrationDescriptor>();
        // Ids compare case-insensitively here, while DescribeRequestView compares them ordinally.
        var byId = new Dictionary<string, ContentIntegrationDescriptor>(StringComparer.OrdinalIgnoreCase);
        ContentIntegrationDescriptor? runtime = null;

        if (_catalog is not null)
        {
            foreach (string databaseName in _catalog.Stores.Select(store => store.Id))
            {
                foreach (var descriptor in DescribeStore(_catalog, databaseName))
                {
                    // Descriptors with the runtime id from any store collapse into one entry whose
                    // database list grows with each store; it is held apart so that it can be
                    // added last.
                    if (string.Equals(descriptor.Id, RuntimeCompositeId, StringComparison.OrdinalIgnoreCase))
                    {
                        runtime = MergeDatabase(runtime, descriptor, databaseName);
                        continue;
                    }

                    Merge(descriptor, databaseName, byId, ordered);
                }
            }
        }

        foreach (var integration in _configuredIntegrations)
        {
            var descriptor = integration.DescribeIntegration();
            // Non-cms descriptors from stores still sit in byId, so they block a configured
            // integration with the same id even though neither one is listed.
            if (byId.ContainsKey(descriptor.Id) || descriptor.Kind != "cms")
            {
                continue;
            }

            byId.Add(descriptor.Id, descriptor);
            ordered.Add(descriptor);
        }

        // The runtime entry is dropped when it has no sources, even if stores reported it.
        if (runtime is not null
            && runtime.Sources is { Count: > 0 }
            && _configuration.GetValue(ShowAlpacaRuntimeConfigurationKey, true))
        {
            ordered.Add(runtime);
        }

        return ordered;
    }

    /// <summary>
    /// The first descriptor seen for an id wins, and later ones only add their store name, so their
    /// other fields are ignored. The store name is added to the Databases of the descriptor object
    /// passed in.
    /// </summary>
    private static void Merge(
        ContentIntegrationDescriptor descriptor,
        string databaseName,
        IDictionary<string, ContentIntegrationDescriptor> byId,
        ICollection<ContentIntegrationDescriptor> ordered)
    {
        if (byId.TryGetValue(descriptor.Id, out var existing))
        {
            if (!existing.Databases.Contains(databaseName))
            {
                existing.Databases.Add(databaseName);
            }

            return;
        }

        if (!descriptor.Databases.Contains(databaseName))
        {
            descriptor.Databases.Add(databaseName);
        }

        byId[descriptor.Id] = descriptor;
        // Non-cms descriptors are kept for id matching but never listed.
        if (descriptor.Kind == "cms")
        {
            ordered.Add(descriptor);
        }
    }

    /// <summary>
    /// Keeps the first runtime descriptor and adds each store name to it. For example, stores "a"
    /// then "b" that both report the runtime id yield the descriptor from "a", with a and b added
    /// to its databases.
    /// </summary>
    private static ContentIntegrationDescriptor MergeDatabase(
        ContentIntegrationDescriptor? existing,
        ContentIntegrationDescriptor descriptor,
        string databaseName)
    {
        var target = existing ?? descriptor;
        if (!target.Databases.Contains(databaseName))
        {
            target.Databases.Add(databaseName);
        }

        return target;
    }

    private static IEnumerable<ContentIntegrationDescriptor> DescribeStore(
        IContentStoreRegistry catalog,
        string storeId)
    {
        // A store without the capability contributes nothing.
        IIntegrationDescriptionExtension? extension = catalog.GetCapability<IIntegrationDescriptionExtension>(storeId);
        return extension is null
            ? []
            : [extension.DescribeIntegration()];
    }

    /// <summary>
    /// Builds one new projection per integration id that covers only the stores in this view; the
    /// descriptors returned by the capabilities are not added to.
    /// </summary>
    internal static IReadOnlyList<ContentIntegrationDescriptor> DescribeRequestView(
        IEnumerable<ContentStoreRegistration> registrations)
    {
        ArgumentNullException.ThrowIfNull(registrations);

        var seenStores = new HashSet<string>(StringComparer.Ordinal);
        var byId = new Dictionary<string, ContentIntegrationDescriptor>(StringComparer.Ordinal);
        var ordered = new List<ContentIntegrationDescriptor>();

        foreach (ContentStoreRegistration registration in registrations)
        {
            // A null entry or a repeated store id, compared ordinally, rejects the whole view with
            // an ArgumentException.
            if (registration is null || !seenStores.Add(registration.Store.Id))
            {
                throw new ArgumentException(
                    "A request view must contain unique store registrations.",
                    nameof(registrations));
            }

            ContentIntegrationDescriptor? descriptor = registration
                .GetCapability<IIntegrationDescriptionExtension>()?.DescribeIntegration();
            if (descriptor is null || descriptor.Kind != "cms")
            {
                continue;
            }

            // A blank id throws instead of being skipped, because the id is the key that merges
            // stores.
            if (string.IsNullOrWhiteSpace(descriptor.Id))
            {
                throw new InvalidOperationException("A request integration requires a stable identity.");
            }

            if (!byId.TryGetValue(descriptor.Id, out var projection))
            {
                // Only identity, kind and health are copied; databases, the write flag and roots
                // are filled in per registration below.
                projection = new ContentIntegrationDescriptor
                {
                    Id = descriptor.Id,
                    Name = descriptor.Name,
                    Kind = descriptor.Kind,
                    Health = descriptor.Health
                };
                byId.Add(descriptor.Id, projection);
                ordered.Add(projection);
            }

            if (!projection.Databases.Contains(registration.Store.Id, StringComparer.Ordinal))
            {
                projection.Databases.Add(registration.Store.Id);
            }

            // The projection becomes writable if any registration has both a writable store and a
            // writable descriptor, and it stays true after that. A writable store with a read-only
            // descriptor adds false.
            projection.CanWrite |= registration.Store.CanWrite && descriptor.CanWrite;
            // Only roots whose database is this registration's own store are taken, so roots a
            // descriptor lists for other stores are left out of this view.
            foreach (ContentIntegrationRoot root in descriptor.Roots.Where(
                root => string.Equals(root.Database, registration.Store.Id, StringComparison.Ordinal)))
            {
                // A root already added with every field equal is skipped.
                if (!projection.Roots.Any(existing =>
                    existing.Database == root.Database
                    && existing.ItemId == root.ItemId
                    && existing.Kind == root.Kind
                    && existing.Path == root.Path
                    && existing.Name == root.Name
                    && existing.BrowseShape == root.BrowseShape))
                {
                    // Adds a new root with the same values, not the descriptor's own root object.
                    projection.Roots.Add(new ContentIntegrationRoot(
                        root.ItemId,
                        root.Path,
                        root.Database,
                        root.Kind,
                        root.Name,
                        root.BrowseShape));
                }
            }
        }

        // Returned as a read-only wrapper over the list built here.
        return ordered.AsReadOnly();
    }
}

using Microsoft.Extensions.Configuration;
using Ixrovik.Integrations.Mounts;

namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>
/// Reads the Contentful mounts the host's configuration declares: the top-level section when it
/// names a MountKey, and each entry of Contentful:Mounts. Every mount is validated and bound to
/// its concrete environment; two mounts may not share a key or a store.
/// </summary>
internal static class ContentfulMountConfiguration
{
    /// <exception cref="InvalidOperationException">A mount is invalid, cannot be bound, or repeats a key or a store.</exception>
    public static async Task<IReadOnlyList<ContentfulMountDefinition>> NormalizeSectionAsync(
        IConfigurationSection section,
        IContentfulEnvironmentAliasResolver? aliases,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(section);
        var root = section.Get<ContentfulOptions>() ?? new ContentfulOptions();
        var declared = new List<ContentfulOptions>();
        // Without a MountKey the top-level section holds deployment settings only.
        if (!string.IsNullOrWhiteSpace(root.MountKey))
        {
            var single = root.DeepClone();
            single.Mounts = [];
            declared.Add(single);
        }

        declared.AddRange(root.Mounts ?? []);
        var definitions = new List<ContentfulMountDefinition>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var stores = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var options in declared)
        {
            var key = (options.MountKey ?? string.Empty).Trim();
            if (!MountKey.IsValid(key))
            {
                throw new InvalidOperationException($"Contentful configuration declares an invalid mount key: {MountKey.Describe(key)}");
            }

            if (!keys.Add(key))
            {
                throw new InvalidOperationException($"Contentful configuration declares mount '{key}' twice.");
            }

            options.MountKey = key;
            options.ValidateWriteAttribution();
            options.ValidateManagementCredential();
            var binding = await ContentfulStoreBinding.ResolveAsync(options, aliases, cancellationToken).ConfigureAwait(false);
            // One concrete environment is served by one mount.
            if (stores.TryGetValue(binding.StoreId, out var other))
            {
                throw new InvalidOperationException(
                    $"Contentful mounts '{other}' and '{key}' are bound to the same environment ({binding.StoreId}).");
            }

            stores.Add(binding.StoreId, key);
            definitions.Add(new ContentfulMountDefinition(key, ContentfulMountOwner.Configuration, options, binding));
        }

        return definitions;
    }
}

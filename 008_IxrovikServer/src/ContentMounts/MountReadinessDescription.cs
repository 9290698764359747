/*
 * Builds one descriptor per CMS registry that reports the configured mounts registering no stores
 * on this node, so an empty result reads as ready. The registry supplies the provider, CMS name
 * and configured owners; each owner's health feeds the overall health and the per-mount details.
 */
using Ixrovik.Integrations;

namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// Describes, per CMS, the configured mounts that serve no content on this node, so a reader of
/// the layout sees why none of them are mapped here.
/// </summary>
internal sealed class MountReadinessDescription(IMountOwnerRegistry owners) : IContentIntegrationInfo
{
    /// <summary>
    /// The id is the provider name with a "-mounts" suffix, e.g. "x" gives "x-mounts".
    /// </summary>
    internal static string IdOf(string provider) => provider + "-mounts";

    public ContentIntegrationDescriptor DescribeIntegration()
    {
        // A mount counts as inert when its owner has zero store registrations here.
        var inert = owners.GetConfiguredOwners()
            .Where(configured => configured.Owner.GetStoreRegistrations().Count == 0).ToArray();
        // Health is Ready with no inert mounts, Unavailable if any inert owner is Unavailable, and
        // otherwise NotConfigured.
        var descriptor = new ContentIntegrationDescriptor
        {
            Id = IdOf(owners.Provider), Name = owners.CmsName,
            Kind = inert.Length == 0 ? "internal" : "cms",
            Description = "The configured " + owners.CmsName + " mounts that serve no content on this node.",
            CanWrite = false,
            Health = inert.Length == 0 ? ContentIntegrationHealth.Ready
                : inert.Any(configured => configured.Owner.Health.Health == ContentIntegrationHealth.Unavailable)
                ? ContentIntegrationHealth.Unavailable : ContentIntegrationHealth.NotConfigured,
            HealthDetail = inert.Length == 0 ? null
                : string.Join(" ", inert.Select(configured
                    => configured.Owner.Mount.Key.Value + ": " + configured.Owner.Health.Detail)),
        };
        foreach (var configured in inert)
        {
            descriptor.Details.Add(new ContentIntegrationDetail(
                "Mount " + configured.Owner.Mount.Key.Value, configured.Owner.Health.Detail));
            // Each inert mount's store id is listed as a database, so a store id may appear more
            // than once.
            descriptor.Databases.Add(configured.StoreId);
        }

        return descriptor;
    }
}

namespace Ixrovik.Server.RenderingHosts;

/// <summary>
/// The active contribution of a contribution mount that declared a rendering-host default. The
/// default field shows its built-in value while <see cref="RenderingHostMountDefaultsAnswer.Active"/> is
/// false; while the mount is active its declaration is shown as a read-only field.
/// </summary>
public interface IRenderingHostMountDefaults
{
    /// <summary>The CMS provider kind this contribution serves — its <see cref="ContentMounts.IMountOwnerRegistry.Provider"/>.</summary>
    string ProviderKind { get; }

    /// <summary>
    /// The declaration's current configuration value for a mount and whether the mount is active.
    /// </summary>
    Task<RenderingHostMountDefaultsAnswer> DefaultsForAsync(
        string mountKey, CancellationToken cancellationToken);
}

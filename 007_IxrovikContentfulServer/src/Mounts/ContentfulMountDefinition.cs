namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>
/// One Contentful mount the host's configuration declares: its key, who owns it, the options as
/// configured and the store binding they resolved to.
/// </summary>
internal sealed record ContentfulMountDefinition(
    string MountKey,
    ContentfulMountOwner Owner,
    ContentfulOptions Configured,
    ContentfulStoreBinding Binding)
{
    /// <summary>The store id of the concrete environment the mount is bound to.</summary>
    public string StoreId => Binding.StoreId;

    /// <summary>A copy of the options as configured (the binding intent).</summary>
    public ContentfulOptions CreateConfiguredOptions() => Configured.DeepClone();

    /// <summary>A copy of the options bound to the concrete environment, without secondary mounts.</summary>
    public ContentfulOptions CreateRuntimeOptions() => Configured.WithConcreteEnvironment(Binding.ConcreteEnvironmentId);
}

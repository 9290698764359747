namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// One mount as its reads are cached and proven: the key it is mounted under, the store it
/// serves, the space and environment it is bound to, and the generation of the provider that
/// serves it, so a remounted provider never meets an earlier one's answers.
/// </summary>
public sealed record ContentfulMountIdentity(
    string MountKey,
    string StoreId,
    ContentfulStoreBinding Binding,
    long Generation)
{
    public string SpaceId => Binding.SpaceId;

    public string EnvironmentId => Binding.ConcreteEnvironmentId;
}

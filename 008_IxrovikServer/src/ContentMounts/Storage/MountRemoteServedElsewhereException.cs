namespace Ixrovik.Server.ContentMounts.Storage;

/// <summary>The remote origin is served by another mount already, named by <see cref="ServingMountKey"/>.</summary>
public sealed class MountRemoteServedElsewhereException : Exception
{
    public MountRemoteServedElsewhereException(string servingMountKey)
        : base($"The mount '{servingMountKey}' serves this remote already.")
    {
        ServingMountKey = servingMountKey;
    }

    public string ServingMountKey { get; }
}

using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;

namespace Ixrovik.Operations;

/// <summary>Proves, against the live store registry, that a recorded version is an exact version
/// of its store before anything is stored under it: version 0 in an unversioned store, 1 or more
/// in a versioned one.</summary>
public sealed class ContractCoordinateGuard
{
    private readonly Func<IContentStores?> _stores;

    public ContractCoordinateGuard(Func<IContentStores?> stores)
    {
        _stores = stores ?? throw new ArgumentNullException(nameof(stores));
    }

    /// <summary>The guard over the registry the content-tree reads resolve against.</summary>
    public static ContractCoordinateGuard Default { get; } = new ContractCoordinateGuard(() => ContractBrowseTree.Stores);

    /// <summary>Returns <paramref name="version"/> when it is an exact version of the store;
    /// otherwise throws <see cref="ArgumentException"/> naming <paramref name="subject"/>.</summary>
    public int RequireExactVersion(string storeId, int version, string subject, string paramName)
    {
        if (string.IsNullOrWhiteSpace(storeId))
            throw new ArgumentException("The " + subject + " names no store.", paramName);

        ContentCapabilitySet? capabilities;
        try
        {
            capabilities = _stores()?.CapabilitiesOf(storeId)?.Capabilities;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            capabilities = null;
        }

        if (capabilities is null)
            throw new ArgumentException("The " + subject + " names the store '" + storeId + "', which is not registered.", paramName);

        bool unversioned = ContentStoreVersioning.IsUnversioned(capabilities);
        if (unversioned ? version != 0 : version < 1)
            throw new ArgumentException(ContentStoreVersioning.ExactVersionRule(unversioned, subject), paramName);

        return version;
    }
}

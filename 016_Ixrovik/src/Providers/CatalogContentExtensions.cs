using System;

using Ixrovik.Content.Contracts;
using Ixrovik.Security;

namespace Ixrovik.Providers;

/// <summary>
/// The content-store extension seam.  Callers ask for the capability they require on an
/// addressed store, and the catalog registration for that store answers.
/// </summary>
public sealed class CatalogContentExtensions : IContentExtensions
{
    private readonly IContentStoreRegistry _catalog;

    public CatalogContentExtensions(IContentStoreRegistry catalog)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    public T Of<T>(string storeId)
        where T : class, IContentExtension
    {
        // Nonspecific IContentExtension lookup has no typed contract.  Absence means there is
        // no capability rather than "the first thing any provider decided to run".
        if (string.IsNullOrWhiteSpace(storeId) || typeof(T) == typeof(IContentExtension))
            return null;

        // An unknown store gives a null registration, which turns into a null capability rather
        // than an exception.
        ContentStoreRegistration registration = _catalog.Find(storeId);
        return registration?.GetCapability<T>();
    }
}

using System;
using System.Collections.Generic;

namespace Ixrovik.Settings;

/// <summary>A read-only store that serves the shipped manual from memory.</summary>
public sealed class ShippedManualStore : IManualStore
{
    // Loaded when first consulted rather than at construction.
    private readonly Lazy<ManualCatalog> _catalog;

    public ShippedManualStore(SettingsDefaultsProvider defaults)
    {
        if (defaults == null) throw new ArgumentNullException(nameof(defaults));
        // The catalog is built once, on first use; the Lazy default mode makes concurrent first
        // calls share one build.
        _catalog = new Lazy<ManualCatalog>(() => new ManualCatalog(defaults.GetUserManualDefaults()));
    }

    public IReadOnlyList<ManualTocNode> GetToc() => _catalog.Value.GetToc();
    public ManualSectionView GetSection(Guid id) => _catalog.Value.GetSection(id);
    public IReadOnlyList<ManualSearchHit> Search(string query, int maxResults) => _catalog.Value.Search(query, maxResults);
}

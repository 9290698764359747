using System;
using System.Collections.Generic;
using Ixrovik.Settings;

namespace Ixrovik.Reviews;

/// <summary>
/// Resolves the reviewer group configured for an item — the mappings, ancestor walk, named group and default
/// fallback over stored item data — so review assignment can apply it without editor UI.
/// </summary>
public class ReviewerSettingsService
{
    private readonly IReviewerSettingsStore _store;
    private readonly Ixrovik.Content.Contracts.IContentStores _stores;

    public ReviewerSettingsService(IReviewerSettingsStore store, Ixrovik.Content.Contracts.IContentStores stores)
    {
        _store = store ?? throw new ArgumentNullException("store");
        _stores = stores ?? throw new ArgumentNullException("stores");
    }

    /// <summary>The group for a content item, or null when unmapped with no default. Blocking setting lookup.</summary>
    public ReviewerGroupConfig GetReviewerGroupFor(string storeId, Guid itemId, string language = null)
    {
        // "*" is refused because a group is looked up for one concrete language.
        if (!CommentIdentity.IsStore(storeId) || itemId == Guid.Empty || language == "*")
            return null;
        var registration = Ixrovik.Operations.ContractStoreList.TokenOf(_stores, storeId);
        if (registration is null || !Exists(storeId, itemId))
            return null;

        var lineage = SelfThenAncestors(storeId, itemId);
        var groupId = ReviewerSettingsResolution.ResolveGroupId(_store.GetMappings(), storeId, lineage);

        var group = groupId.HasValue ? _store.GetGroup(groupId.Value, language) : null;
        if (group == null)
            group = _store.GetDefaultGroup(language);
        // Returns null when the store registration changed during the lookup, so a group read
        // against a replaced store is not returned.
        return Ixrovik.Operations.ContractStoreList.IsCurrent(_stores, registration) ? group : null;
    }

    public ReviewerGroupConfig GetReviewerGroupFor(Ixrovik.Content.ContentItemDescriptor item, string language = null)
    {
        return item == null
            ? null
            : GetReviewerGroupFor(item.StoreId, item.Id, language ?? item.LanguageName);
    }

    private bool Exists(string storeId, Guid itemId)
    {
        Ixrovik.Content.Contracts.ContentBackend backend;
        try
        {
            // An unresolvable store, a store without browse or a default locale, or a failing
            // Describe all count as a missing item.
            backend = Ixrovik.Content.PersonReadRoute.InScope(_stores).Resolve(storeId);
        }
        catch (Exception)
        {
            return false;
        }
        var browse = backend?.Browse;
        if (browse is null || string.IsNullOrWhiteSpace(backend.DefaultLocale)) return false;
        try
        {
            return browse.Describe(new Ixrovik.Content.Contracts.ContentRef(
                storeId, itemId, backend.DefaultLocale, Ixrovik.Content.Contracts.VersionSelector.Current)) != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The item followed by its ancestors, queried bottom-up so an explicit mapping on the item wins.</summary>
    internal static IReadOnlyList<Guid> SelfThenAncestors(string storeId, Guid itemId)
    {
        // Order matters: the item comes first, then ancestors nearest first, so the closest
        // mapping is found first.
        var lineage = new List<Guid> { itemId };
        var seen = new HashSet<Guid> { itemId };
        var parents = Ixrovik.Operations.ContractBrowseTree.AncestorIdsOf(storeId, itemId);
        if (parents == null) return lineage;
        foreach (var parent in parents)
        {
            // An empty id or a repeated ancestor ends the walk, so a malformed or cyclic tree
            // cannot loop or reach unrelated items.
            if (parent == Guid.Empty)
                break;
            if (!seen.Add(parent))
                break;
            lineage.Add(parent);
        }
        return lineage;
    }
}

/*
 * Lists, saves and deletes public site mappings. Save validates the request, resolves the content
 * store, checks that the root item exists inside the content tree, maps each language, enforces a
 * case-insensitive unique name and then creates or updates the mapping. After a write it
 * invalidates the settings request cache, and Save then rereads the entry through the read side.
 * List pairs the stored entries with the effective sites and the raw environment value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Settings;

namespace Ixrovik.PublicSites;

public class PublicSiteAdminService
{
    /// <summary>
    /// Read side: the entries that ToDto turns into DTOs, including their warnings.
    /// </summary>
    private readonly IPublicSiteSettingsStore _store;
    /// <summary>
    /// Write side: the stored configs that Save and Delete change.
    /// </summary>
    private readonly IPublicSiteStore _persistence;
    private readonly IEffectivePublicSites _effective;

    public PublicSiteAdminService(IPublicSiteSettingsStore store, IPublicSiteStore persistence, IEffectivePublicSites effective)
    {
        _store = store;
        _persistence = persistence;
        _effective = effective;
    }

    /// <summary>
    /// EnvironmentOverride is the raw variable value, not normalized, so an invalid origin is shown
    /// as typed.
    /// </summary>
    public PublicSitesResponse List() => new()
    {
        Entries = _store.GetEntries().Select(ToDto).ToList(),
        Sites = BuildEffectiveSites(),
        EnvironmentOverride = Environment.GetEnvironmentVariable(EnvironmentPublicSiteResolver.VariableName)
    };

    public PublicSiteEntryDto Save(SavePublicSiteRequest request)
    {
        var problem = PublicSiteSaveValidation.Validate(request);
        if (problem != null) throw new HttpException(400, problem);

        // persisted is the stored form of the store name, and Of maps it back. The store must also
        // resolve through ContractPublishReads.Stores, or Save answers 400.
        var persisted = PublicSiteStores.Persisted(request.Store);
        var store = PublicSiteStores.Of(persisted);
        if (store is null || ContractPublishReads.Stores?.Resolve(store) is null)
            throw new HttpException(400, string.IsNullOrWhiteSpace(request.Store) ? "Name the content store the mapping's root lives in." : "Unknown content store: " + request.Store);
        // Only a genuine legacy mapping (created before the store field
        // existed) has no root to verify a tree for; any other mapping was
        // validated when it was saved.
        string guardStore = PublicSiteStores.IsLegacy(persisted) ? null : store;
        ContentStub root;
        using (SystemContentScope.Enter())
        {
            root = ContractPublishReads.Describe(store, request.RootItemId, PublicSiteStores.DescribeLocaleOf(store));
        }

        // The root must exist and its path must pass the content-tree check for guardStore. The
        // message names the tree root when one is known.
        if (root is null || !PublicSiteMatcher.IsInContentTree(guardStore, root.Place))
            throw new HttpException(400, PublicSiteMatcher.ContentTreeRootOf(guardStore) is { } contentTreeRoot
                ? $"Root must be an existing item under {contentTreeRoot}."
                : "Root must be an existing item of the content store.");

        // The first unknown language aborts with 400 before anything is persisted. Duplicates
        // differing only in case are collapsed later by Distinct.
        var languages = new List<string>();
        using (SystemContentScope.Enter())
        {
            foreach (var language in request.Languages)
                languages.Add(PublicSiteStores.LanguageOf(store, language) ?? throw new HttpException(400, "Unknown language: " + language));
        }

        var existing = request.Id.HasValue ? _persistence.Get(new SettingsId(request.Id.Value)) : null;
        // An Id that matches no mapping gives 404, so an update never silently becomes a create.
        if (request.Id.HasValue && existing is null) throw new HttpException(404, "Public site mapping not found.");
        // Precedence is request name, then existing name, then the root's display name. For
        // example, an update with a blank Name keeps the old name.
        var name = !string.IsNullOrWhiteSpace(request.Name) ? request.Name : existing?.Name ?? root.DisplayName;
        // The mapping being updated is excluded from the check. On create, existing?.Id is null,
        // so every stored site is compared.
        if (_persistence.GetAll().Any(site => site.Id != existing?.Id && string.Equals(site.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new HttpException(409, "A public site mapping with this name already exists.");

        // SiteName and SortOrder carry over from the existing mapping, and new mappings get sort
        // order 100. Null analytics fields are stored as empty strings.
        var config = new PublicSiteConfig
        {
            Id = existing?.Id ?? SettingsId.Empty,
            Name = name,
            Store = persisted,
            RootItemId = request.RootItemId,
            RootPath = root.Place,
            SiteName = existing?.SiteName,
            Origin = request.Origin,
            Languages = languages.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            SortOrder = existing?.SortOrder ?? 100,
            Ga4PropertyId = request.Ga4PropertyId ?? "",
            Ga4HostName = request.Ga4HostName ?? "",
            Ga4StreamId = request.Ga4StreamId ?? "",
            SearchConsoleProperty = request.SearchConsoleProperty ?? "",
            ClarityProjectId = request.ClarityProjectId ?? ""
        };

        // Name clashes are checked again at write time: an "already exists" error from persistence
        // also maps to 409.
        try
        {
            if (existing is null) config.Id = _persistence.Create(config);
            else _persistence.Update(config);
        }
        catch (System.InvalidOperationException ex) when (ex.Message.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            throw new HttpException(409, "A public site mapping with this name already exists.");
        }

        // The cache is invalidated before the reread so Single can see the written entry. Single
        // throws unless exactly one entry has that Id.
        PublicSiteSettingsStore.InvalidateRequestCache();
        return ToDto(_store.GetEntries().Single(entry => entry.Id == config.Id.Value));
    }

    /// <summary>
    /// Answers 404 for an unknown Id and otherwise deletes the mapping, then invalidates the same
    /// request cache that Save invalidates.
    /// </summary>
    public void Delete(Guid id)
    {
        var settingsId = new SettingsId(id);
        if (_persistence.Get(settingsId) is null) throw new HttpException(404, "Public site mapping not found.");
        _persistence.Delete(settingsId);
        PublicSiteSettingsStore.InvalidateRequestCache();
    }

    public List<EffectivePublicSiteDto> BuildEffectiveSites() => _effective.Build();

    /// <summary>
    /// Store is converted back from its persisted form, and a null Analytics leaves every analytics
    /// field null.
    /// </summary>
    private static PublicSiteEntryDto ToDto(PublicSiteSettingsEntry e) => new()
    {
        Id = e.Id, Name = e.Name,
        Store = PublicSiteStores.Of(e.Store),
        RootItemId = e.RootItemId, RootPath = e.RootPath, RootDisplayName = e.RootDisplayName,
        Languages = e.Languages, Origin = e.Origin, Warnings = e.Warnings,
        Ga4PropertyId = e.Analytics?.Ga4PropertyId,
        Ga4HostName = e.Analytics?.Ga4HostName,
        Ga4StreamId = e.Analytics?.Ga4StreamId,
        SearchConsoleProperty = e.Analytics?.SearchConsoleProperty,
        ClarityProjectId = e.Analytics?.ClarityProjectId
    };
}

/*
 * Builds the flat list of effective public sites. It merges registry entries with settings-store
 * entries, keeps the usable ones whose root lies in the content tree, sorts them by name and emits
 * one row per language. When the environment origin normalizes, it replaces every row's origin and
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ixrovik.Models;

namespace Ixrovik.PublicSites;

public sealed class ConfiguredEffectivePublicSites : IEffectivePublicSites
{
    private readonly IPublicSiteSettingsStore _store;
    private readonly IPublicSiteRegistry _registry;

    public ConfiguredEffectivePublicSites(
        IPublicSiteSettingsStore store,
        IPublicSiteRegistry registry)
    {
        _store = store;
        _registry = registry;
    }

    public List<EffectivePublicSiteDto> Build()
    {
        // The variable is read on each Build call. Any normalization error is discarded, so an
        // invalid value leaves per-entry origins and sources in place.
        var environmentConfigured = PublicOrigin.TryNormalize(
            Environment.GetEnvironmentVariable("IXROVIK_PUBLIC_SITE_URL"),
            out var globalOrigin,
            out _);
        // Registry entries come before store entries, each tagged with its source label. Store
        // entries are cast to PublicSiteEntry so both sequences share one tuple type.
        var configuredSites = _registry.GetEntries()
            .Select(entry => (Entry: entry, Source: "public-site-connection-string"))
            .Concat(_store.GetEntries()
                .Select(entry => (Entry: (PublicSiteEntry)entry, Source: "public-site-settings-item")));

        var result = new List<EffectivePublicSiteDto>();
        // OrderBy is stable, so two entries whose names differ only by case keep
        // registry-before-store order.
        foreach (var site in configuredSites
            .Where(value => value.Entry.IsUsable && PublicSiteMatcher.IsInContentTree(PublicSiteStores.TreeStoreOf(value.Entry), value.Entry.RootPath))
            .OrderBy(value => value.Entry.Name, StringComparer.OrdinalIgnoreCase))
        {
            // An entry without languages still yields one row, in its store's locale, so that row
            // always has IsDefaultLanguage true.
            var languages = site.Entry.Languages.Count > 0
                ? site.Entry.Languages
                : new[] { PublicSiteStores.DescribeLocaleOf(PublicSiteStores.Of(site.Entry.Store)) };
            foreach (var language in languages)
            {
                // StartPath repeats RootPath. Database becomes "master" when the entry's store
                // resolves to null.
                result.Add(new EffectivePublicSiteDto
                {
                    SiteName = string.IsNullOrWhiteSpace(site.Entry.SiteName) ? site.Entry.Name : site.Entry.SiteName,
                    RootPath = site.Entry.RootPath,
                    StartPath = site.Entry.RootPath,
                    Language = language,
                    IsDefaultLanguage = string.Equals(language, PublicSiteStores.DescribeLocaleOf(PublicSiteStores.Of(site.Entry.Store)), StringComparison.OrdinalIgnoreCase),
                    Database = PublicSiteStores.Of(site.Entry.Store) ?? "master",
                    Origin = environmentConfigured ? globalOrigin : site.Entry.Origin,
                    Source = environmentConfigured ? "environment" : site.Source
                });
            }
        }

        return result;
    }
}

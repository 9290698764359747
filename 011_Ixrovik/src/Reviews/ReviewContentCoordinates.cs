using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Operations;
using Ixrovik.Services;

namespace Ixrovik.Reviews;

/// <summary>
/// Resolves a durable review item request into the concrete coordinates written by the operation.
/// A language of * names the item's present localization set under the ordinary read scope.
/// </summary>
internal static class ReviewContentCoordinates
{
    /// <summary>
    /// Throws on any failure rather than returning partial rows; the caller counts a thrown
    /// membership as unresolved.
    /// </summary>
    internal static IReadOnlyList<ContractRow> Resolve(CollectionItem membership)
    {
        // The same storage grammar as every other membership.
        ItemCollectionStore.ValidateItems(new[] { membership });
        if (!ContractRowReads.ServesBrowse(membership.Store))
            throw new InvalidOperationException("Review store is unavailable: " + membership.Store);

        // The locale enumeration and every coordinate's version enumeration are optional store
        // capabilities. A present row, once named, is still proven by the exact coordinate Describe returns.
        IEnumerable<string> locales;
        // "*" expands to every locale the store reports; a store without that enumeration refuses
        // the review instead of guessing.
        if (membership.Language == "*")
        {
            locales = ContractRowReads.LocalesOf(membership.Store, membership.ItemId)
                ?? throw new InvalidOperationException(
                    "Review requires the store's locale enumeration capability.");
        }
        else locales = new[] { membership.Language };

        var resolved = new List<ContractRow>();
        foreach (var candidateLanguage in locales.Distinct(StringComparer.Ordinal))
        {
            // A provider returning a blank or "*" locale would otherwise recurse into the
            // wildcard, so it is rejected.
            if (string.IsNullOrWhiteSpace(candidateLanguage)
                || candidateLanguage == "*")
                throw new InvalidOperationException(
                    "Provider returned an invalid concrete review locale.");

            IEnumerable<int> candidateVersions;
            if (!membership.ItemVersion.HasValue)
            {
                // With no version requested, every version the store lists is reviewed; a store
                // that cannot list versions falls back to version 0.
                candidateVersions = ContractRowReads.VersionNumbersOf(
                    membership.Store, membership.ItemId, candidateLanguage)
                    ?? new[] { 0 };
            }
            else
            {
                candidateVersions = new[] { membership.ItemVersion.Value };
            }

            foreach (var candidateVersion in candidateVersions.Distinct())
            {
                if (candidateVersion < 0)
                    throw new InvalidOperationException("Provider returned an invalid review version.");
                var resolvedRow = ContractRowReads.Describe(membership.Store, membership.ItemId, candidateLanguage, candidateVersion);
                // Describe must echo the exact store, item, locale and version asked for; any
                // other row is refused.
                if (resolvedRow == null || !resolvedRow.Is(
                        membership.Store, membership.ItemId, candidateLanguage, candidateVersion))
                    throw new InvalidOperationException(
                        "The exact reviewed item coordinate could not be resolved.");
                resolved.Add(resolvedRow);
            }
        }
        // For example, a "*" membership whose store lists no locales ends here.
        if (resolved.Count == 0)
            throw new InvalidOperationException("No concrete reviewed coordinates are available.");
        return resolved;
    }
}

using System;
using System.Collections.Generic;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// The order CMS identities arrive in and the movement the adapter's witnesses rest on: the system ID
/// compared as text without regard to case (<see cref="StringComparer.OrdinalIgnoreCase"/>), with
/// <see cref="StringComparer.Ordinal"/> deciding between two identities that differ in case only.
/// </summary>
internal static class ContentfulIdentityOrder
{
    /// <summary>Contentful's order between two given page markers.</summary>
    public static IComparer<string> Comparer { get; } = new FoldedComparer();

    /// <summary>True when a page cursor or an entry identity moved against that order.</summary>
    public static bool WentBackwards(string previous, string next)
        => StringComparer.OrdinalIgnoreCase.Compare(previous, next) > 0;

    /// <summary>
    /// Folds case first, then ordinal, so the order is total: "a" and "A" sort together yet never
    /// compare equal.
    /// </summary>
    private sealed class FoldedComparer : IComparer<string>
    {
        public int Compare(string? x, string? y)
        {
            // Null sorts before any string under both comparers.
            var folded = StringComparer.OrdinalIgnoreCase.Compare(x, y);
            // Example: "Ab" against "aB" folds equal and is then decided ordinally, where "A" (65)
            // sorts before "a" (97).
            return folded != 0 ? folded : StringComparer.Ordinal.Compare(x, y);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Reviews;

/// <summary>One review's reading grant by item path: the reviewed item and its descendants.</summary>
public sealed class ReviewGuestReadablePlaces
{
    public ReviewGuestReadablePlaces(IEnumerable<string> places)
    {
        // Stored lower-case so matching in Contain is case-insensitive without per-call comparers.
        Places = (places ?? Enumerable.Empty<string>())
            .Where(place => !string.IsNullOrWhiteSpace(place))
            .Select(place => place.ToLowerInvariant())
            .ToList();
    }

    public IReadOnlyList<string> Places { get; }

    /// <summary>
    /// True when the path starts with one of the registered readable places.
    /// </summary>
    public static bool Contain(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        // Every registered place set is consulted; without a service provider or any registrations
        // nothing is readable.
        var all = Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?
                      .GetService(typeof(IEnumerable<ReviewGuestReadablePlaces>))
                  as IEnumerable<ReviewGuestReadablePlaces>;
        if (all == null)
            return false;
        var itemPath = path.ToLowerInvariant();
        // A plain prefix test: "/home/a" also admits "/home/ab".
        return all.SelectMany(places => places.Places)
            .Any(place => itemPath.StartsWith(place, StringComparison.Ordinal));
    }
}

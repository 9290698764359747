using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ixrovik.Umbraco.Management;

/// <summary>The query string of a list endpoint. <c>null</c> parameters are left out, so a call may pass them conditionally.</summary>
internal static class UmbracoQuery
{
    /// <summary>
    /// Guids go lowercase with hyphens, one pair per id for a list of them, booleans as 'true' and 'false', other values invariant and percent-encoded.
    /// </summary>
    public static string Of(params (string Name, object? Value)[] parameters)
    {
        // Pairs keep the order of the parameters, and one list of ids adds one pair per id in its
        // own order.
        var pairs = new List<string>();
        foreach (var (name, value) in parameters)
        {
            switch (value)
            {
                case null:
                    break;
                // This case must come before the others because a Guid list is neither formattable
                // nor usable through ToString, and an empty list adds no pair.
                case IEnumerable<Guid> ids:
                    pairs.AddRange(ids.Select(id => name + "=" + id.ToString("D")));
                    break;
                case Guid id:
                    pairs.Add(name + "=" + id.ToString("D"));
                    break;
                // Booleans are matched before IFormattable so they are written lowercase and not
                // as True or False.
                case bool flag:
                    pairs.Add(name + "=" + (flag ? "true" : "false"));
                    break;
                // The invariant culture keeps numbers and dates the same on every machine, for
                // example 1.5 rather than 1,5.
                case IFormattable formattable:
                    pairs.Add(name + "=" + Uri.EscapeDataString(formattable.ToString(null, CultureInfo.InvariantCulture)));
                    break;
                default:
                    pairs.Add(name + "=" + Uri.EscapeDataString(value.ToString()!));
                    break;
            }
        }

        // With no pairs the result is empty, so it can be appended to a path without leaving a
        // stray question mark.
        return pairs.Count == 0 ? "" : "?" + string.Join('&', pairs);
    }
}

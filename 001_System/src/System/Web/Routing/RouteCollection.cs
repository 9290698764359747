using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Web.Routing;

/// <summary>
/// The ordered routes of the application; the dispatcher tries them first to last. A route added
/// with a name must be the only one of that name.
/// </summary>
public class RouteCollection : Collection<Route>
{
    private readonly Dictionary<string, Route> _named = new(StringComparer.OrdinalIgnoreCase);

    public void Add(string name, Route item)
    {
        if (item == null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        if (!string.IsNullOrEmpty(name))
        {
            if (_named.ContainsKey(name))
            {
                throw new ArgumentException($"A route named '{name}' is already in the route collection. Route names must be unique.", nameof(name));
            }

            _named[name] = item;
        }

        Add(item);
    }
}

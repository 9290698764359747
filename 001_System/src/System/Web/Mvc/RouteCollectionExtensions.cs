using System.Web.Routing;

namespace System.Web.Mvc;

/// <summary>
/// MVC's route registration on <see cref="RouteCollection"/>.
/// </summary>
public static class RouteCollectionExtensions
{
    public static Route MapRoute(this RouteCollection routes, string name, string url, object defaults)
    {
        return MapRoute(routes, name, url, defaults, null, null);
    }

    public static Route MapRoute(this RouteCollection routes, string name, string url, object defaults, object constraints)
    {
        return MapRoute(routes, name, url, defaults, constraints, null);
    }

    public static Route MapRoute(this RouteCollection routes, string name, string url, object defaults, string[] namespaces)
    {
        return MapRoute(routes, name, url, defaults, null, namespaces);
    }

    /// <summary>
    /// Adds the route at the end of the collection. <paramref name="defaults"/> and
    /// <paramref name="constraints"/> are anonymous objects or dictionaries; an empty namespace
    /// list counts as none.
    /// </summary>
    public static Route MapRoute(this RouteCollection routes, string name, string url, object defaults, object constraints, string[] namespaces)
    {
        if (routes == null)
        {
            throw new ArgumentNullException(nameof(routes));
        }

        if (url == null)
        {
            throw new ArgumentNullException(nameof(url));
        }

        var route = new Route(url)
        {
            Defaults = new RouteValueDictionary(defaults),
            Constraints = new RouteValueDictionary(constraints),
            Namespaces = namespaces != null && namespaces.Length > 0 ? namespaces : null
        };
        routes.Add(name, route);
        return route;
    }
}

namespace System.Web.Routing;

/// <summary>
/// A URL pattern (<c>segment/{parameter}/{*catchAll}</c>) with its default values, its
/// constraints and the controller namespaces it prefers. The dispatcher matches it against the
/// request path.
/// </summary>
public class Route
{
    public Route(string url)
    {
        Url = url ?? string.Empty;
    }

    public string Url { get; set; }

    public RouteValueDictionary Defaults { get; set; } = new RouteValueDictionary();

    /// <summary>
    /// Per parameter: a regular expression string, an <see cref="IRouteConstraint"/> or an
    /// <see cref="HttpMethodConstraint"/>.
    /// </summary>
    public RouteValueDictionary Constraints { get; set; } = new RouteValueDictionary();

    /// <summary>
    /// Namespaces whose controllers win for this route; null when the route names none.
    /// </summary>
    public string[] Namespaces { get; set; }
}

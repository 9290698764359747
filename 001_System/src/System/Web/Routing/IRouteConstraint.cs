namespace System.Web.Routing;

/// <summary>
/// Pass-through shape of ASP.NET MVC's URL route constraint (an
/// <c>IRouteConstraint</c>).
/// </summary>
public interface IRouteConstraint
{
    /// <summary>
    /// The context and route may be null, so an implementation has to handle both before reading
    /// them.
    /// </summary>
    bool Match(HttpContextBase? httpContext, Route? route, string parameterName, RouteValueDictionary values, RouteDirection routeDirection);
}

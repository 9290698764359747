using System.Collections.Generic;

namespace System.Web.Mvc;

/// <summary>
/// The request a controller is serving: the wrapped HTTP context, the matched route values and
/// the controller instance.
/// </summary>
public class ControllerContext
{
    public ControllerContext(HttpContextBase httpContext, IDictionary<string, object> routeValues, Controller controller)
    {
        HttpContext = httpContext;
        RouteValues = routeValues;
        Controller = controller;
    }

    public HttpContextBase HttpContext { get; }

    /// <summary>
    /// The values the matched route supplied (controller, action and the URL's parameters).
    /// </summary>
    public IDictionary<string, object> RouteValues { get; }

    public Controller Controller { get; }
}

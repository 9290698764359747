namespace System.Web.Routing;

/// <summary>
/// The application's one route collection, filled at start-up and read by the dispatcher on each
/// request.
/// </summary>
public static class RouteTable
{
    public static RouteCollection Routes { get; } = new RouteCollection();
}

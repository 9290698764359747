/*
 * Tells a route constraint's Match whether it serves request matching or URL generation.
 */
namespace System.Web.Routing;

public enum RouteDirection
{
    IncomingRequest = 0,
    UrlGeneration = 1
}

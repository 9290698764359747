namespace Ixrovik.Server.Host;

using Microsoft.AspNetCore.Builder;

/// <summary>
/// One content integration an executable carries: the services it composes and the endpoints it
/// maps. Its services are composed after the profile's own, and its endpoints are mapped before
/// the profile's.
/// </summary>
public interface IContentIntegrationModule
{
    /// <summary>Its integration name; test support and fixtures key on it.</summary>
    string Name { get; }

    /// <summary>
    /// Called after the profile's ConfigureServices and before request read operations are
    /// registered.
    /// </summary>
    void ConfigureServices(WebApplicationBuilder builder, HostBootContext context);

    void MapEndpoints(WebApplication app, HostBootContext context);
}

namespace Ixrovik.Server.Host;

using Microsoft.AspNetCore.Builder;

/// <summary>
/// One Development-only fixture a content integration carries: its recorded content and
/// in-memory services, and its endpoints. Composed only when the active configuration
/// scenario is <see cref="Scenario"/> and test support is enabled.
/// </summary>
public interface IContentIntegrationFixture
{
    /// <summary>
    /// The scenario this fixture composes under ( compared case-insensitively against the
    /// boot context's scenario ).
    /// </summary>
    string Scenario { get; }

    /// <summary>
    /// Called right after its module's ConfigureServices.
    /// </summary>
    void ConfigureServices(WebApplicationBuilder builder, HostBootContext context);

    /// <summary>
    /// Mapped after its module's and the module's test support's endpoints.
    /// </summary>
    void MapEndpoints(WebApplication app, HostBootContext context);
}

namespace Ixrovik.Server.Host;

using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Ixrovik's own test-support seam: composed only by a profile that carries it, only under
/// IXROVIK_TESTSUPPORT=1, and only in the Development environment.
/// </summary>
public interface IHostTestSupport
{
    /// <summary>
    /// The content integrations it supports, each named per
    /// <see cref="IContentIntegrationModule.Name"/>; a support that names no listed module
    /// refuses the boot.
    /// </summary>
    IReadOnlyList<IContentIntegrationTestSupport> Integrations { get; }

    /// <summary>
    /// Added to the MVC assemblies only when test support is enabled.
    /// </summary>
    IEnumerable<Assembly> MvcAssemblies { get; }

    void ConfigureServices(WebApplicationBuilder builder, HostBootContext context);

    /// <summary>
    /// Called only when the host-core content stack is composed, after it.
    /// </summary>
    void ConfigureHostCoreContent(IServiceCollection services);

    void MapEndpoints(WebApplication app, HostBootContext context);

    /// <summary>
    /// Mapped after all other endpoints, including the profile's.
    /// </summary>
    void MapRoutes(WebApplication app, HostBootContext context);
}

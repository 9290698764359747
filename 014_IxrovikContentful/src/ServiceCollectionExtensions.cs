using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Settings;

namespace Ixrovik.Contentful;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddIxrovikContentful(this IServiceCollection services, IConfiguration configuration)
    {
        // Binds ContentfulOptions to the "Contentful" configuration section, so settings outside
        // that section never reach the provider.
        services.Configure<ContentfulOptions>(configuration.GetSection("Contentful"));
        // The provider's defaults live with the provider, and are asked for at the operator's scope - the Ixrovik
        // Contentful section a break-glass uses when nothing stronger answers - rather than having maintenance name
        // their section in a list it owns. Contribution, not a child container: the provider joins the admin
        // catalog's resolution instead of escaping it.
        services.AddSingleton(new SettingsDefaultsContribution(typeof(ServiceCollectionExtensions).Assembly));
        // Returns the same collection so registrations can be chained.
        return services;
    }
}

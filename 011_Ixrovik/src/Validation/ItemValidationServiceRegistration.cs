/*
 * Registers a transient IItemValidationService given the container's IContentStores; when none is
 * registered, GetService yields null and the service uses the contract reads' registry.
 */
using Ixrovik.Content.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Validation;

/// <summary>
/// Registers the item validation services.
/// </summary>
public static class ItemValidationServiceRegistration
{
    public static IServiceCollection AddItemValidationServices(IServiceCollection services)
    {
        services.AddTransient<IItemValidationService>(sp => new ItemValidationService(sp.GetService<IContentStores>()));
        return services;
    }
}

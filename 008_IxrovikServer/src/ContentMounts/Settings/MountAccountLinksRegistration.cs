namespace Ixrovik.Server.ContentMounts.Settings;

using Microsoft.Extensions.DependencyInjection;

/// <summary>Where a CMS's mount-account connections are wired up.</summary>
public static class MountAccountLinksRegistration
{
   /// <summary>Registers a CMS's account connections and the catalogue that knows it.</summary>
   /// <typeparam name="TSettings">The CMS's mount settings.</typeparam>
   /// <typeparam name="TLinks">The CMS's connections.</typeparam>
   /// <param name="services">The services being composed.</param>
   /// <returns>The same services.</returns>
   public static IServiceCollection AddMountAccountLinks<TSettings, TLinks>(this IServiceCollection services)
      where TSettings : class
      where TLinks : class, IMountAccountLinks<TSettings>
   {
      ArgumentNullException.ThrowIfNull(services);
      // Singleton: one connection service per CMS settings type, shared across all requests.
      services.AddSingleton<IMountAccountLinks<TSettings>, TLinks>();
      // Each call adds another catalogue registration, so every CMS registered this way appears
      // when all IMountAccountLinkCatalog services are resolved.
      services.AddSingleton<IMountAccountLinkCatalog, MountAccountLinkCatalog<TSettings>>();
      return services;
   }
}

using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Server.Security;

/// <summary>Registers and looks up the sharing boundary of each provider's CMS user store (see <see cref="CmsIdentityBoundary"/>).</summary>
public static class CmsIdentityBoundaries
{
    /// <summary>
    /// Registers a provider's boundary once. Registering the same provider twice is allowed
    /// only with the same kind.
    /// </summary>
    public static IServiceCollection AddCmsIdentityBoundary(this IServiceCollection services, string provider, CmsIdentityBoundaryKind kind)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        // Only boundaries registered as instances are found, so a second call with the same
        // provider does not add a duplicate.
        var existing = services.Select(descriptor => descriptor.ImplementationInstance)
            .OfType<CmsIdentityBoundary>()
            .FirstOrDefault(boundary => string.Equals(boundary.Provider, provider, StringComparison.Ordinal));
        if (existing is not null)
        {
            // A repeat with the same kind is a no-op; a repeat with a different kind throws, since
            // the two boundaries would conflict.
            return existing.Kind == kind
                ? services
                : throw new InvalidOperationException($"The CMS identity boundary of '{provider}' is registered twice ({existing.Kind}, {kind}).");
        }

        services.AddSingleton(new CmsIdentityBoundary(provider, kind));
        return services;
    }

    /// <summary>The boundary of one provider; a provider nobody declared shares per scope.</summary>
    public static CmsIdentityBoundary Of(IEnumerable<CmsIdentityBoundary>? boundaries, string provider)
        => boundaries?.FirstOrDefault(boundary => string.Equals(boundary.Provider, provider, StringComparison.Ordinal))
            ?? new CmsIdentityBoundary(provider, CmsIdentityBoundaryKind.PerScope);

    /// <summary>The boundary of one provider; a provider nobody declared shares per scope.</summary>
    public static CmsIdentityBoundary Of(IServiceProvider services, string provider)
        => Of(services?.GetService<IEnumerable<CmsIdentityBoundary>>(), provider);
}

namespace Ixrovik.DependencyInjection;

/// <summary>
/// The process-wide service provider, for code that is created outside dependency injection and
/// cannot take its services through a constructor.
/// </summary>
public static class ServiceLocator
{
    private static IServiceProvider _serviceProvider;

    /// <summary>
    /// The provider the host installed at start; <see cref="Fallback"/> while none is installed,
    /// and null when neither is.
    /// </summary>
    public static IServiceProvider ServiceProvider
    {
        get => _serviceProvider ?? Fallback;
        set => _serviceProvider = value;
    }

    /// <summary>A provider a platform installs for code that runs before the host's own provider exists.</summary>
    public static IServiceProvider Fallback { get; set; }
}

namespace Ixrovik.Contentful;

/// <summary>
/// How the configured environment name is bound to a concrete Contentful environment: as given,
/// or through the alias it names, resolved once at bind time.
/// </summary>
public enum ContentfulEnvironmentBindingMode
{
    /// <summary>Not chosen; a store refuses to bind.</summary>
    Unspecified,

    /// <summary>The configured name is the concrete environment id.</summary>
    Concrete,

    /// <summary>The configured name is an alias, resolved with the service management token.</summary>
    Alias,
}

namespace System.Web.Mvc;

/// <summary>
/// Static resolver facade matching the MVC API; the inline
/// <see cref="NullDependencyResolver"/> keeps
/// `DependencyResolver.Current` callable before a resolver is set.
/// </summary>
public static class DependencyResolver
{
    public static void SetResolver(IDependencyResolver resolver)
    {
        // Passing null restores the no-op resolver, so Current is never null.
        Current = resolver ?? new NullDependencyResolver();
    }

    public static IDependencyResolver Current { get; private set; } = new NullDependencyResolver();

    private sealed class NullDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// The no-op resolver resolves nothing: single lookups give null and multiple lookups give
        /// an empty sequence.
        /// </summary>
        public object GetService(Type serviceType)
        {
            return null;
        }

        public System.Collections.Generic.IEnumerable<object> GetServices(Type serviceType)
        {
            return Array.Empty<object>();
        }
    }
}

public static class DependencyResolverExtensions
{
    public static TService GetService<TService>(this IDependencyResolver resolver)
    {
        // A null from the resolver becomes default for reference types but throws for value types.
        return (TService)resolver.GetService(typeof(TService));
    }
}

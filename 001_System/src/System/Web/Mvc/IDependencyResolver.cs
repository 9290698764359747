using System.Collections.Generic;

namespace System.Web.Mvc;

/// <summary>
/// Pass-through shape of MVC's abstraction over the IoC container.
/// </summary>
public interface IDependencyResolver
{
    object? GetService(Type serviceType);
    /// <summary>
    /// Returns an enumerable, not null, when no services are registered.
    /// </summary>
    IEnumerable<object> GetServices(Type serviceType);
}

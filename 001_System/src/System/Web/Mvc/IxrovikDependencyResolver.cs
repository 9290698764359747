/*
 * Adapts a Microsoft.Extensions.DependencyInjection IServiceProvider to the MVC
 * IDependencyResolver; SetServiceProvider wraps a provider and installs it as
 * DependencyResolver.Current.
 */
using System.Collections;
using System.Collections.Generic;

using Microsoft.Extensions.DependencyInjection;

namespace System.Web.Mvc;

public class IxrovikDependencyResolver : IDependencyResolver
{
    private readonly IServiceProvider _services;

    public IxrovikDependencyResolver(IServiceProvider services)
    {
        _services = services;
    }

    public static void SetServiceProvider(IServiceProvider services)
    {
        System.Web.Mvc.DependencyResolver.SetResolver(new IxrovikDependencyResolver(services));
    }

    public object GetService(Type serviceType)
    {
        return _services.GetService(serviceType);
    }

    public IEnumerable<object> GetServices(Type serviceType)
    {
        // Asks the provider for IEnumerable<T>, so IFoo becomes IEnumerable<IFoo>. A missing
        // registration, or a sequence of a value type that cannot cast to IEnumerable<object>,
        // yields an empty array.
        var enumerableType = typeof(IEnumerable<>).MakeGenericType(serviceType);

        return _services.GetService(enumerableType) as IEnumerable<object> ?? Array.Empty<object>();
    }
}

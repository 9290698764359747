/*
 * Picks a provider for a page by asking the registered factories in reverse registration order, so
 * later registrations take precedence. The first factory that can handle the page decides alone.
 * If it returns null, the result is null; otherwise the provider comes back wrapped once in
 * EditOperationTrackingGuardComponentsProvider.
 */
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.ComponentProviders
{
    public class ComponentsProviderFactory
    {
        private readonly IList<IComponentProviderFactory> _factories;

        public ComponentsProviderFactory(IEnumerable<IComponentProviderFactory> factories)
        {
            _factories = factories.Reverse().ToList();
        }

        public virtual IComponentsProvider GetProviderForPageItem(Item pageItem)
        {
            if (pageItem == null)
                return null;

            foreach (var factory in _factories)
            {
                if (factory.CanHandle(pageItem))
                {
                    var provider = factory.CreateProvider(pageItem);

                    if (provider == null)
                        return null;

                    if(provider is EditOperationTrackingGuardComponentsProvider)
                        return provider;

                    return new EditOperationTrackingGuardComponentsProvider(provider);
                }
            }

            return null;
        }
    }
}

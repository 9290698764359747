/*
 * A factory pairs CanHandle with CreateProvider over the same page item reference.
 */
using System.Collections.Generic;

namespace Ixrovik.ComponentProviders;

public interface IPageComponentCollectionProvider
{
    List<ComponentData> GetPageComponents();
}

public interface IReferenceComponentProviderFactory
{
    bool CanHandle(ContentItemReference pageItem);
    IComponentsProvider CreateProvider(ContentItemReference pageItem);
}

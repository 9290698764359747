/*
 * Resolves a page request into a ResolvedPage through a single method.
 */
namespace Ixrovik;

public interface IPageResolver
{
    ResolvedPage ResolvePage(ResolvePageRequest graphQlRequestModel);
}

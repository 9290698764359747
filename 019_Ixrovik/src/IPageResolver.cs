/*
 * Contract that turns a page resolution request into a resolved page.
 */
namespace Ixrovik;

public interface IPageResolver
{
	ResolvedPage ResolvePage(ResolvePageRequest graphQlRequestModel);
}

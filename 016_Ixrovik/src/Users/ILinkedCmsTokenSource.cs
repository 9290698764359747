/*
 * Linked CMS lookups keyed by provider and scope. One synchronous token lookup also takes a
 * database, and two async lookups run in opposite directions between acting subjects and CMS user
 * ids.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;

namespace Ixrovik.Users;

public interface ILinkedCmsTokenSource
{
	LinkedTokenLookup TryGetToken(string provider, string scope, string database, ActingSubject subject);

	Task<LinkedCmsUserLookup> CmsUserOfAsync(
		string provider,
		string scope,
		ActingSubject subject,
		CancellationToken cancellationToken);

	Task<LinkedPeopleLookup> PeopleLinkedToAsync(
		string provider,
		string scope,
		string cmsUserId,
		CancellationToken cancellationToken);
}

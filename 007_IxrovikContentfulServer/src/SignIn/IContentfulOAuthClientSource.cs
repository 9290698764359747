/*
 * Declares one cancellable asynchronous lookup that yields a ContentfulOAuthClient.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Contentful.Server.SignIn;

internal interface IContentfulOAuthClientSource
{
    Task<ContentfulOAuthClient> GetAsync(CancellationToken cancellationToken);
}

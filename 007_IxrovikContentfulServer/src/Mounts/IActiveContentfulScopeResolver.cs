/*
 * Declares asynchronous, cancellable lookups of Contentful vault targets: a list of targets, a set
 * of connected scope strings, and the single target for a given mount key.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Contentful.Server.SignIn;

namespace Ixrovik.Contentful.Server.Mounts;

internal interface IActiveContentfulScopeResolver
{
    Task<IReadOnlyList<ContentfulVaultTarget>> ResolveAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlySet<string>> ConnectedScopesAsync(CancellationToken cancellationToken = default);

    Task<ContentfulVaultTarget> TargetOfMountAsync(string mountKey, CancellationToken cancellationToken = default);
}

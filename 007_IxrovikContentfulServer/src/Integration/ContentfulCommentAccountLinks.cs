/*
 * Decides which sign-in link, if any, a comment's store gets. Stores outside the Contentful prefix
 * get none. Contentful stores get a link, and it carries a path only when mount settings, a mount
 * with that exact store id, and an OAuth client all resolve.
 */
using Ixrovik.Content;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Reviews;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Contentful.Server.SignIn;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Contentful.Server.Integration;

/// <summary>Offers Contentful owner sign-in only on mounts whose sign-in path is usable.</summary>
internal sealed class ContentfulCommentAccountLinks(IServiceProvider services) : ICommentAccountLinks
{
    private const string StorePrefix = "contentful:";
    public const string SystemName = "Contentful";

    public async Task<CommentAccountLink?> ForStoreAsync(string storeId, CancellationToken cancellationToken)
    {
        // The prefix check is ordinal, so case must match: "Contentful:x" returns null, while
        // "contentful:x" goes on to the mount lookup.
        if (string.IsNullOrWhiteSpace(storeId) ||
            !storeId.StartsWith(StorePrefix, StringComparison.Ordinal))
        {
            return null;
        }

        MountSettings<ContentfulMountSettings>? settings = MountSettings<ContentfulMountSettings>.Of(services);
        // A Contentful store without settings, a matching mount or a client still gets a link
        // naming the system, but with a null path.
        if (settings is null)
            return new CommentAccountLink(SystemName, null);
        var mount = (await settings.ListAsync(cancellationToken).ConfigureAwait(false))
            .Select(target => target.Summary)
            .FirstOrDefault(candidate => string.Equals(
                candidate.StoreId, storeId, StringComparison.Ordinal));
        if (mount is null)
            return new CommentAccountLink(SystemName, null);

        // The OAuth client is looked up only after a mount matched, and a null client means the
        // link has no path.
        var client = ContentfulOAuthClients.Source(services);
        return await client.GetAsync(cancellationToken).ConfigureAwait(false) is null
            ? new CommentAccountLink(SystemName, null)
            : new CommentAccountLink(
                SystemName, ContentfulMountAccountLinks.LinkPath(mount.MountKey));
    }
}

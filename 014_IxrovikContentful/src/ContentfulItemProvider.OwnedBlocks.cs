using Ixrovik.Content;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider
{
    /// <summary>
    /// The blocks a page owns that go with its publication: every owned block for a publish, except
    /// archived ones, which cannot be published; only the published ones for an unpublish. Without
    /// an owner field, or a connection that lists the entries linking to a page, a page owns none.
    /// </summary>
    internal async Task<IReadOnlyList<Guid>> OwnedBlocksToPublishAsync(
        ActingSubject actor, Guid pageId, PublishOperationKind operation, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_options.OwnerField) || _gateway is not ICmaChildEntryGateway children)
        {
            return [];
        }

        var snapshot = _snapshot ?? throw new InvalidOperationException("Contentful snapshot is not loaded.");
        var page = RequireEntryNode(actor, snapshot, pageId);
        var pageEntryId = page.EntrySysId!;
        var context = new CmaCallContext(CaptureSubjectForWrite(actor));
        var linking = await children.GetEntriesLinkingToAsync(pageEntryId, ct, context).ConfigureAwait(false);
        return OwnedBlocksOf(linking, pageEntryId, new HashSet<string>(StringComparer.Ordinal) { pageEntryId })
            .Where(resource => operation switch
            {
                PublishOperationKind.Publish => resource.Entry.SysState?.ArchivedVersion is null,
                PublishOperationKind.Unpublish => resource.Entry.SysState?.PublishedVersion is not null,
                _ => true,
            })
            .Select(resource => ContentfulIds.Entry(resource.Id))
            .ToArray();
    }
}

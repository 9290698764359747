/*
 * Lists and removes a person's account links for one provider. ListAsync takes the subject, that
 * person's link records, the token vault and a readsTokens flag; UnlinkAsync also takes the vault,
 * and StoreIdsOfScopeAsync maps a scope to store ids.
 */
using Ixrovik.Server.Security;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>The account links a person holds to a provider's mounts.</summary>
internal interface IMountAccountLinkCatalog
{
    string Provider { get; }

    string CmsName { get; }

    Task<MountAccountLinkListing> ListAsync(
        Guid subjectId,
        IReadOnlyList<LinkedCmsTokenRecord> personLinks,
        ILinkedCmsTokenVault vault,
        bool readsTokens,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> StoreIdsOfScopeAsync(string scope, CancellationToken cancellationToken);

    Task<bool> UnlinkAsync(Guid subjectId, LinkedCmsTokenRecord link, ILinkedCmsTokenVault vault);
}

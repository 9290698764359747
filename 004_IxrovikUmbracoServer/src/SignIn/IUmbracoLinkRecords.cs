using Ixrovik.Server.Security;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The vault's Umbraco link rows, read and ended without the tokens they guard.
/// </summary>
internal interface IUmbracoLinkRecords
{
    /// <summary>The subject's active link for one installation scope, or <c>null</c> when there is none.</summary>
    Task<LinkedCmsTokenRecord?> ActiveLinkAsync(Guid subjectId, string scope, CancellationToken cancellationToken);

    /// <summary>The subject's active Umbraco links across every installation.</summary>
    Task<IReadOnlyList<LinkedCmsTokenRecord>> ActiveLinksAsync(Guid subjectId, CancellationToken cancellationToken);

    /// <summary>Ends one link; <c>false</c> when it was no longer active.</summary>
    Task<bool> UnlinkAsync(LinkedCmsTokenRecord link, CancellationToken cancellationToken);
}

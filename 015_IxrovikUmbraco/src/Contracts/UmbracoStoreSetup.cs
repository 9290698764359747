using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Preview;
using Ixrovik.Umbraco.Protocol;
using Ixrovik.Users;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The site-level half of the Umbraco integration's configuration - which Umbraco there is,
/// its languages, and whether the package runs there.
/// </summary>
/// <param name="MountKey">The mount's configured key.</param>
/// <param name="SiteName">The Umbraco site that provides the languages.</param>
/// <param name="BaseUri">The Umbraco site Ixrovik talks to.</param>
/// <param name="Attribution">The mount point's attribution.</param>
/// <param name="Service">The Umbraco management.</param>
/// <param name="Languages">The Umbraco site's languages.</param>
/// <param name="PackagePresent">Whether Umbraco runs with the Ixrovik package.</param>
/// <param name="Grants">The mount owner's serve-after reads.</param>
/// <param name="Time">The timestamps of what the store itself produces.</param>
public sealed record UmbracoStoreSetup(
    string MountKey,
    string SiteName,
    Uri BaseUri,
    UmbracoAttribution Attribution,
    UmbracoGateways Service,
    IReadOnlyList<UmbracoLanguage> Languages,
    bool PackagePresent,
    IServiceReadGrants? Grants = null,
    TimeProvider? Time = null,
    // The content settings read from the installation's status.
    IxrovikContentSettings? Content = null)
{
    /// <summary>This entry's mount identity: the fixed product group plus the configured key.</summary>
    public MountIdentity Mount => MountIdentity.Of("umbraco", MountKey);

    /// <summary>The store URI for this key's mount.</summary>
    public string StoreId => Mount.StoreId;

    /// <summary>The folder the uploads go into, when scoped to one.</summary>
    public Guid? DefaultMediaFolder { get; init; }

    /// <summary>The effective public URL.</summary>
    public Uri? PublicBaseUri { get; init; }

    /// <summary>What the installation told Ixrovik about itself.</summary>
    public UmbracoInstallation? Installation { get; init; }

    /// <summary>The person links of this installation.</summary>
    public IUmbracoPersonLinks? PersonLinks { get; init; }

    /// <summary>This installation's preview host.</summary>
    public IUmbracoPreviewHost? Preview { get; init; }

    /// <summary>This installation's own known-change journal.</summary>
    public ILocalWriteJournal? WriteJournal { get; init; }

    /// <summary>Where the store logs its journal-write failures.</summary>
    public ILogger? JournalLogger { get; init; }

    /// <summary>The serving app's person gateways.</summary>
    public IUmbracoPersonGateways? PersonGateways { get; init; }

    /// <summary>The storage of the linked account's token set.</summary>
    public Ixrovik.Users.ILinkedCmsTokenSource? LinkedAccounts { get; init; }

    /// <summary>
    /// Reads the languages and the installation's status.
    /// </summary>
    /// <param name="service">The installation's Umbraco management.</param>
    public static async Task<(IReadOnlyList<UmbracoLanguage> Languages, bool JournalReady, IxrovikContentSettings? Content)> ReadInstallationAsync(
        UmbracoGateways service,
        CancellationToken cancellationToken = default)
    {
        // The gateways are needed for both reads, so a null service fails before any request is
        // made.
        ArgumentNullException.ThrowIfNull(service);

        // Only the first page of up to 100 languages is read, so an installation with more
        // languages gets a truncated list here.
        var languages = await service.Management.GetLanguagesAsync(0, 100, cancellationToken).ConfigureAwait(false);

        // A missing status is tolerated: the journal then counts as not ready and no content
        // settings are returned.
        var status = await UmbracoInstallation.ReadStatusAsync(service, cancellationToken).ConfigureAwait(false);

        // JournalReady falls back to false whenever the status could not be read, so callers never
        // assume a working journal by default.
        return (languages.Items, status?.JournalReady ?? false, status?.Content);
    }

    /// <summary>
    /// The setup an installation snapshot implies: its languages, its package state and its
    /// content settings.
    /// </summary>
    /// <param name="mountKey">The mount's configured key.</param>
    /// <param name="siteName">The Umbraco site name.</param>
    /// <param name="baseUri">The Umbraco site's URI.</param>
    /// <param name="attribution">The mount point's attribution.</param>
    /// <param name="service">The installation's Umbraco management.</param>
    /// <param name="installation">What the installation told Ixrovik about itself; Languages,
    /// the package and the content settings come from it.</param>
    /// <param name="grants">The mount owner's serve-after reads.</param>
    /// <param name="defaultMediaFolder">The folder the uploads go into.</param>
    /// <param name="time">Time for the produced data.</param>
    public static UmbracoStoreSetup Of(
        string mountKey,
        string siteName,
        Uri baseUri,
        UmbracoAttribution attribution,
        UmbracoGateways service,
        UmbracoInstallation installation,
        IServiceReadGrants? grants = null,
        Guid? defaultMediaFolder = null,
        TimeProvider? time = null)
    {
        // The installation supplies the languages, package state and content settings, so it must
        // be present before anything is built.
        ArgumentNullException.ThrowIfNull(installation);

        // PackagePresent is true only when the package state is exactly Ready; any other state
        // counts as absent.
        var setup = new UmbracoStoreSetup(
            mountKey,
            siteName,
            baseUri,
            attribution,
            service,
            installation.Languages,
            installation.Package == UmbracoPackageState.Ready,
            grants,
            time,
            installation.Status?.Content)
        {
            DefaultMediaFolder = defaultMediaFolder,
            Installation = installation,
        };

        // Installation is kept on the setup so later callers can see the snapshot these values
        // came from.
        return setup;
    }
}

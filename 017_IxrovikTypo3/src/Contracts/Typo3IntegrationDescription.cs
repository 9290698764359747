/*
 * Builds the host's integration descriptor for one TYPO3 mount from the mount's installation,
 * connector status, schema and identity conflicts. DescribeIntegration sets the fixed fields, then
 * appends details in a fixed order, adding the optional ones only when the status carries their
 * values. ReviewGuestsText supplies the last detail, chosen from the mount's review user and
 * review-scope key.
 */
using System.Globalization;

using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Integrations;
using Ixrovik.Integrations;
using Ixrovik.Typo3.Contracts;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// Answers the host's integration description for the TYPO3 mount: identity, location, installation,
/// schema and state of the connection it was connected under.
/// </summary>
internal sealed class Typo3IntegrationDescription(Typo3Mount mount) : IIntegrationDescriptionExtension
{
    /// <summary>
    /// Detail labels are internal constants, so the same strings are used wherever this assembly
    /// names these details.
    /// </summary>
    internal const string PersistenceLabel = "Saves";

    internal const string ConflictsLabel = "Identity conflicts";

    /// <summary>
    /// Serves as the health detail of every descriptor, whatever the mount's Writes flag is.
    /// </summary>
    internal const string ReadOnlyText =
        "Page tree and records, read as each person's own TYPO3 backend user in the workspace (their TYPO3 "
        + "permissions apply). Editing through Ixrovik is not available yet.";

    /// <summary>
    /// A null mount fails when the extension is constructed, not later in DescribeIntegration.
    /// </summary>
    private readonly Typo3Mount _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    internal const string ReviewGuestsLabel = "Review guests";

    public ContentIntegrationDescriptor DescribeIntegration()
    {
        var installation = this._mount.Installation;
        var status = installation.Status;
        // The id joins a fixed prefix and the mount key: a key "main" gives "typo3-mount:main".
        var descriptor = new ContentIntegrationDescriptor
        {
            Id = "typo3-mount:" + _mount.Mount.Key.Value,
            Name = "TYPO3",
            Kind = "cms",
            Description = "TYPO3 v14 integrated through the Ixrovik connector, as each person's own backend "
                + "user inside one workspace.",
            CanWrite = _mount.Writes,
            Health = ContentIntegrationHealth.Ready,
            HealthDetail = Typo3IntegrationDescription.ReadOnlyText,
        };
        descriptor.Databases.Add(_mount.StoreId);
        descriptor.Capabilities.Add("items");
        // Exactly one of "writes" or "read-only" is added, following the mount's Writes flag.
        descriptor.Capabilities.Add(_mount.Writes ? "writes" : "read-only");
        descriptor.Details.Add(new ContentIntegrationDetail("Mount", _mount.Mount.Key.Value));
        descriptor.Details.Add(new ContentIntegrationDetail("Site", _mount.Name));
        // A base address ending in a slash is shown without that slash.
        descriptor.Details.Add(new ContentIntegrationDetail(
            "Address", _mount.BaseUri.AbsoluteUri.TrimEnd('/')));
        descriptor.Details.Add(new ContentIntegrationDetail(
            "Installation", installation.Identity.ToString("D")));
        // The workspace title is appended in parentheses only when it is non-empty: uid 1 titled
        // "Draft" gives "1 (Draft)".
        descriptor.Details.Add(new ContentIntegrationDetail(
            "Workspace",
            installation.Workspace.ToString(CultureInfo.InvariantCulture)
                + (status.Workspace?.Title is { Length: > 0 } title ? $" ({title})" : "")));
        if (status.Version is { Length: > 0 } connectorVersion)
            descriptor.Details.Add(new ContentIntegrationDetail("Ixrovik connector", connectorVersion));
        // Only added when the status names a non-empty TYPO3 version; outside the tested range the
        // range is appended, with empty bounds when Tested is null.
        if (status.Typo3 is { Version: { Length: > 0 } typo3Version } typo3)
            descriptor.Details.Add(new ContentIntegrationDetail(
                "TYPO3",
                typo3Version + (typo3.InRange
                    ? ""
                    : $" (the connector was tested on {typo3.Tested?.Min} to {typo3.Tested?.Max}; "
                        + "this release was not)")));
        descriptor.Details.Add(new ContentIntegrationDetail(
            "Reads as", "each person's own TYPO3 backend user (linked by its uid)"));
        // The group is shown only for a positive uid, its title appended when non-empty.
        if (status.OptInGroup is { Uid: > 0 } optInGroup)
            descriptor.Details.Add(new ContentIntegrationDetail("Opt-in group",
                optInGroup.Uid.ToString(CultureInfo.InvariantCulture)
                    + (optInGroup.Title is { Length: > 0 } groupTitle ? $" ({groupTitle})" : "")));
        descriptor.Details.Add(new ContentIntegrationDetail("Locales",
            string.Join(", ", _mount.Schema.Locales) + $" (default {_mount.Schema.DefaultLocale})"));
        descriptor.Details.Add(new ContentIntegrationDetail(
            Typo3IntegrationDescription.PersistenceLabel, installation.DurabilityText));
        // Only an explicit off adds this detail; a missing journal adds nothing.
        if (status.Journal is { On: false })
            descriptor.Details.Add(new ContentIntegrationDetail(
                "Change capture",
                "off: TYPO3 answers no read until the connector's journal is set up"));
        var conflicts = _mount.IdentityConflicts;
        // The count is the full number of conflicts, but at most ten addresses are listed: 12
        // conflicts give "12 record(s)", ten addresses and a trailing ellipsis.
        if (conflicts.Count > 0)
            descriptor.Details.Add(new ContentIntegrationDetail(
                Typo3IntegrationDescription.ConflictsLabel,
                $"{conflicts.Count.ToString(CultureInfo.InvariantCulture)} record(s) not shown, their identity "
                    + "is another record's (identity-conflict): "
                    + string.Join(", ", conflicts.Take(10).Select(conflict => conflict.Address.ToString()))
                    + (conflicts.Count > 10 ? ", …" : "")
                    + ". A cloned database is a new installation: run "
                    + "typo3 ixrovik:installation --renew on the clone."));
        descriptor.Details.Add(new ContentIntegrationDetail(
            Typo3IntegrationDescription.ReviewGuestsLabel, this.ReviewGuestsText()));
        return descriptor;
    }

    /// <summary>
    /// Three outcomes: no review user, a user but no review-scope key, or both, which names the
    /// user and the key's public key as a JWK.
    /// </summary>
    private string ReviewGuestsText()
    {
        var user = _mount.ReviewUser;
        if (user is null)
            return "Not served: set the mount's review guest user (a read-only TYPO3 backend user) to show "
                + "share-link review guests the review's pages.";
        var key = _mount.ReviewScopeKey();
        return key is null
            ? $"Not served: Ixrovik holds no review-scope key on this host."
            : $"As backend user {user}, within each review's pages; set "
                + $"IXROVIK_REVIEW_SCOPE_KEY on the site to Ixrovik's public key {key.PublicKey.ToJwk()}.";
    }
}

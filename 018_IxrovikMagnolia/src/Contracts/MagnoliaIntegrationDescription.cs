/*
 * Builds the integration-listing entry for one mounted Magnolia installation from the mount's
 * current state: installation identity, connector status and version, schema locales, write
 * capability, identity conflicts and review-guest setup. DescribeIntegration creates a new
 * descriptor on each call. It takes the durability and evidence sentences from the installation
 * and adds a conflicts row only when conflicts exist. ReviewGuestsText writes the last row from
 * the mount's review user and review-scope key.
 */
using System.Linq;
using Ixrovik.Integrations;
using Ixrovik.Extensions.Integrations;
using Ixrovik.Integrations.Kit;
using Ixrovik.Preview.Protocol.ReviewScopes;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Describes a Magnolia installation for Ixrovik's integration listing: what it is, the installation identity,
/// how its schema's locales read, and how its saves and commit evidence stand as the connector's status showed.
/// </summary>
internal sealed class MagnoliaIntegrationDescription(MagnoliaMount mount) : IIntegrationDescriptionExtension
{
    internal const string PersistenceLabel = "Saves";
    internal const string EvidenceLabel = "Commit evidence";
    internal const string ConflictsLabel = "Identity conflicts";
    /// <summary>
    /// ServingText becomes the descriptor's HealthDetail, and health is set to Ready here with no
    /// check of its own.
    /// </summary>
    internal const string ServingText = "Tree, form, canvas, editing and publishing, each as the person's own "
        + "Magnolia user: every read and write goes through the Ixrovik connector in that person's Magnolia "
        + "session, so their Magnolia permissions apply. A publish sends the item with all its languages to the "
        + "public site.";
    /// <summary>
    /// A null mount fails at construction, so DescribeIntegration reads _mount without null checks.
    /// </summary>
    private readonly MagnoliaMount _mount = mount ?? throw new ArgumentNullException(nameof(mount));
    internal const string ReviewGuestsLabel = "Review guests";

    public ContentIntegrationDescriptor DescribeIntegration()
    {
        var installation = _mount.Installation;
        // The id is the mount key prefixed, so a key of "north" gives "magnolia-mount:north".
        var descriptor = new ContentIntegrationDescriptor
        {
            Id = "magnolia-mount:" + _mount.Mount.Key.Value,
            Name = "Magnolia",
            Kind = "cms",
            Description = "Magnolia 6.3 integrated through the Ixrovik connector, as each person's own Magnolia user.",
            CanWrite = _mount.Writes,
            Health = ContentIntegrationHealth.Ready,
            HealthDetail = ServingText
        };

        descriptor.Databases.Add(_mount.StoreId);
        descriptor.Capabilities.Add("items");
        // Exactly one of "writes" or "read-only" is listed, following the same _mount.Writes flag
        // as CanWrite.
        descriptor.Capabilities.Add(_mount.Writes ? "writes" : "read-only");
        descriptor.Capabilities.Add("media");

        descriptor.Details.Add(new ContentIntegrationDetail("Mount", _mount.Mount.Key.Value));
        descriptor.Details.Add(new ContentIntegrationDetail("Site", _mount.Name));
        descriptor.Details.Add(new ContentIntegrationDetail("Address", _mount.BaseUri.AbsoluteUri.TrimEnd('/')));
        descriptor.Details.Add(new ContentIntegrationDetail(
            "Installation", installation.Identity.ToString("D")));

        // The connector row appears only when the status states a non-empty version.
        if (installation.Status.Version is { Length: > 0 } version)
        {
            descriptor.Details.Add(new ContentIntegrationDetail("Ixrovik connector", version));
        }

        descriptor.Details.Add(new ContentIntegrationDetail(
            "Reads as",
            $"each person's own Magnolia user (linked by username)"));
        descriptor.Details.Add(new ContentIntegrationDetail(
            "Locales",
            string.Join(", ", _mount.Schema.Locales) + " (default " + _mount.Schema.DefaultLocale + ")"));
        descriptor.Details.Add(new ContentIntegrationDetail(PersistenceLabel, installation.DurabilityText));
        descriptor.Details.Add(new ContentIntegrationDetail(EvidenceLabel, installation.EvidenceText));

        var conflicts = _mount.IdentityConflicts;
        // The conflicts row gives the count in invariant culture and lists at most the first 10
        // addresses. With 12 conflicts it lists 10 addresses followed by ", …".
        if (conflicts.Count > 0)
        {
            descriptor.Details.Add(new ContentIntegrationDetail(
                ConflictsLabel,
                conflicts.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " node(s) not shown, their uuid is another item's identity (identity-conflict): "
                    + string.Join(", ", conflicts.Take(10)
                        .Select(static conflict => conflict.Address.ToString()))
                    + (conflicts.Count > 10 ? ", …" : "")
                    + ". Import them in Magnolia under another uuid."));
        }

        descriptor.Details.Add(new ContentIntegrationDetail(ReviewGuestsLabel, ReviewGuestsText()));

        return descriptor;
    }

    // How the review-guest path is served: by which user, and which key the author needs to verify review scopes.
    private string ReviewGuestsText()
    {
        var user = _mount.ReviewUser;
        // Without a review user the path is reported as not served, and the key is never looked
        // up.
        if (user is null)
        {
            return "Not served: set the mount's review guest user (a read-only Magnolia user) to show share-link "
                + "review guests the review's pages.";
        }

        // ReviewScopeKey can yield null. The path is then still not served even though a user is
        // set; otherwise the public key is shown as a JWK.
        var key = _mount.ReviewScopeKey();
        return key is not null
            ? "As user " + user + ", within each review's pages; set IXROVIK_REVIEW_SCOPE_KEY on the author to "
                + "Ixrovik's public key " + key.PublicKey.ToJwk() + "."
            : "Not served: Ixrovik holds no review-scope key on this host.";
    }
}

/*
 * Builds the report card for one Umbraco mount from the store's warm reads and the mount's
 * connected installation. The package state comes from the installation when there is one, and
 * otherwise from whether the store sees the package. Writing, the "writes" capability, the
 * writer-boundary detail and the publishing detail all follow the store's PackagePresent flag, not
 * that state. Detail lines for the server, database, sign-in client and review guests appear only
 * when the installation or the mount supplies their data. ReviewScopesText compares this host's
 * review-scope key id with the "kid" the site reports under "readBoundary.reviewScopeKey" in the
 * status's extra values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Ixrovik.Extensions.Integrations;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations;
using Ixrovik.Umbraco.Preview;
using Ixrovik.Umbraco.Protocol;
using PreviewReviewScopes = Ixrovik.Preview.Protocol.ReviewScopes;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// Describes an Umbraco mount as an integration for Ixrovik's content model.
/// </summary>
internal sealed class UmbracoIntegrationDescription : IIntegrationDescriptionExtension, IContentExtension
{
    /// <summary>The label of the package report's value.</summary>
    internal const string PackageLabel = "Ixrovik.Umbraco package";

    /// <summary>The label of the report's database value.</summary>
    internal const string DatabaseLabel = "Database";

    /// <summary>The label of the report's development-only note.</summary>
    internal const string DevelopmentOnlyLabel = "Development only";

    /// <summary>
    /// Shown under DevelopmentOnlyLabel when the site's database status carries no note of its own.
    /// </summary>
    internal const string DevelopmentOnlyText =
        "SQLite is supported for development, not for concurrent editing. Run a site that several people edit on SQL Server.";

    /// <summary>
    /// Compared ordinally with the reported support value, and also used as a case in DatabaseText.
    /// </summary>
    private const string DevelopmentSupport = "development";

    /// <summary>The label of the report's line on who its changes reach.</summary>
    internal const string WriterBoundaryLabel = "Changes made outside Ixrovik";

    internal const string WriterBoundaryText =
        "Every writer that saves through Umbraco's document and media repositories — the back office, the Management API, Ixrovik, imports (also with notifications suppressed), scheduled publishing, other packages — is journalled with the content: its change reaches Ixrovik (with instant updates on) and no Ixrovik save overwrites it unseen. Direct SQL and content-type changes bypass the repositories: they are reconciled at the next read as a change made outside the journal, without values.";

    internal const string ReviewScopesLabel = "Review guests";

    internal const string PersonalReadText =
        "This mount is read with each person's own Umbraco account; until Sign in with Umbraco is available on this host, it is left out of every person's views.";

    internal const string PersonalSignInText =
        "This mount is read and written with each person's own Umbraco account: a person sees it once they sign in with Umbraco (Settings → Personal → Connected Accounts), and only what their Umbraco account may read.";

    /// <summary>Creates a description over the mount's warm reads and the mount itself.</summary>
    public UmbracoIntegrationDescription(
        UmbracoStoreReads reads,
        UmbracoMount mount)
    {
        // Both dependencies are required, and DescribeIntegration reads from them on every call.
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));
    }

    /// <summary>The report card for this mount.</summary>
    public ContentIntegrationDescriptor DescribeIntegration()
    {
        // A connected installation names the package state; without one, the store's warm view decides it.
        bool packagePresent = _reads.PackagePresent;
        // Example: without an installation, PackagePresent true gives Ready. With an installation
        // whose journal is off, the state is JournalOff even when PackagePresent is true.
        UmbracoPackageState state = _mount.Installation?.Package
            ?? (packagePresent ? UmbracoPackageState.Ready : UmbracoPackageState.Missing);
        bool personalAttribution = _mount.Attribution == UmbracoAttribution.LinkedPerson;

        // Health is always Ready here, and the package tier is described in HealthDetail. For a
        // LinkedPerson mount, the sign-in sentence is added when PersonLinks is set, and the
        // read-only sentence when it is null.
        var descriptor = new ContentIntegrationDescriptor
        {
            Id = "umbraco-mount:" + _mount.Mount.Key.Value,
            Name = "Umbraco",
            Kind = "cms",
            Description = "Umbraco 17 integrated through the Management API"
                + (packagePresent ? " and the Ixrovik.Umbraco package." : "."),
            CanWrite = packagePresent,
            Health = ContentIntegrationHealth.Ready,
            HealthDetail = TierText(state)
                + (personalAttribution
                    ? " " + (_mount.PersonLinks == null ? PersonalReadText : PersonalSignInText)
                    : ""),
        };
        // The capability list always holds three entries, and only the second depends on
        // PackagePresent.
        descriptor.Databases.Add(_reads.StoreId);
        descriptor.Capabilities.Add("items");
        descriptor.Capabilities.Add(packagePresent ? "writes" : "read-only");
        descriptor.Capabilities.Add("media");
        descriptor.Details.Add(new ContentIntegrationDetail("Mount", _mount.Mount.Key.Value));
        // A null or empty SiteName falls back to the host name of BaseUri.
        descriptor.Details.Add(new ContentIntegrationDetail(
            "Site", _mount.SiteName is { Length: > 0 } name ? name : _mount.BaseUri.Host));
        // GetLeftPart(Authority) keeps the scheme, host and any non-default port, and drops the
        // path and query.
        descriptor.Details.Add(new ContentIntegrationDetail(
            "Address", _mount.BaseUri.GetLeftPart(UriPartial.Authority)));
        // The server's version is reported only for a connected installation: its Release if
        // parsed, else the raw Version.
        if (_mount.Installation is { } installation)
        {
            descriptor.Details.Add(new ContentIntegrationDetail(
                "Umbraco", installation.Server.Release?.ToString() ?? installation.Server.Version));
        }

        IxrovikDatabaseStatus? database = _mount.Installation?.Status?.Database;
        if (database != null)
        {
            descriptor.Details.Add(new ContentIntegrationDetail(DatabaseLabel, DatabaseText(database)));
            // A development-only database adds a second line, which uses the site's note when it
            // is non-empty.
            if (string.Equals(database.Support, DevelopmentSupport, StringComparison.Ordinal))
            {
                descriptor.Details.Add(new ContentIntegrationDetail(
                    DevelopmentOnlyLabel,
                    database.Note is { Length: > 0 } note ? note : DevelopmentOnlyText));
            }
        }

        // Example: Ready with version "2.1" gives "installed (2.1)". Ready with no version gives
        // "installed". Missing and any other state give "package-missing".
        descriptor.Details.Add(new ContentIntegrationDetail(PackageLabel, state switch
        {
            UmbracoPackageState.Ready when _mount.Installation?.Status?.Version is { Length: > 0 } version
                => "installed (" + version + ")",
            UmbracoPackageState.Ready => "installed",
            UmbracoPackageState.JournalOff => "journal-off",
            _ => "package-missing",
        }));
        descriptor.Details.Add(new ContentIntegrationDetail(
            "Reads as",
            personalAttribution ? "each person's own Umbraco account" : "the mount's API user (with Ixrovik grants)"));
        // The sign-in line appears only when the package status carries an Oidc section.
        if (_mount.Installation?.Status?.Oidc is { } oidc)
        {
            descriptor.Details.Add(new ContentIntegrationDetail("Sign in with Umbraco", SignInText(oidc)));
        }

        // The writer boundary is part of every writable mount's report card.
        if (packagePresent)
        {
            descriptor.Details.Add(new ContentIntegrationDetail(WriterBoundaryLabel, WriterBoundaryText));
        }

        if (packagePresent)
        {
            // The rule text depends on the mount's shared-changes setting and the store's default
            // locale.
            descriptor.Details.Add(new ContentIntegrationDetail(
                "Publishing a language",
                UmbracoPublishing.SharedChangesRule(_mount.SharedChangesPublishWithAnyLanguage, _reads.DefaultLocale)));
        }

        // Review guests are reported only for a mount that publishes previews.
        if (_mount.Publishes())
        {
            descriptor.Details.Add(new ContentIntegrationDetail(
                ReviewScopesLabel, ReviewScopesText()));
        }

        return descriptor;
    }

    /// <summary>
    /// The database provider and its support level, named as reported.
    /// </summary>
    private static string DatabaseText(IxrovikDatabaseStatus database)
    {
        // The two known provider names get friendly labels, any other non-empty name is shown as
        // given, and a null or empty name reads "not configured".
        string provider = database.Provider switch
        {
            "Microsoft.Data.SqlClient" => "SQL Server",
            "Microsoft.Data.Sqlite" => "SQLite",
            { Length: > 0 } name => name,
            _ => "not configured",
        };
        // Support "supported" leaves the provider bare. Any other value, null included, is marked
        // unaudited. Example: "Microsoft.Data.Sqlite" with "development" gives "SQLite
        // (development only)".
        return database.Support switch
        {
            "supported" => provider,
            DevelopmentSupport => provider + " (development only)",
            _ => provider + " (unaudited)",
        };
    }

    /// <summary>
    /// Whether this host serves review guests and, when it does not, the configuration that turns it on.
    /// </summary>
    private string ReviewScopesText()
    {
        // Without a key on this host, no guest can be served, whatever the site reports.
        PreviewReviewScopes.ReviewScopeSigningKey? ours = _mount.Preview.ReviewScopeKey();
        if (ours == null)
        {
            return "Ixrovik holds no review-scope key on this host, so share-link review guests are not served.";
        }

        // Every "not served" message ends with this instruction, which carries this host's public
        // key as a JWK.
        string configure = "set Ixrovik:Umbraco:ReviewScopeKey on the site to Ixrovik's public key "
            + ours.PublicKey.ToJwk();
        // Follows Other["readBoundary"].reviewScopeKey. A missing value or a non-object at either
        // step yields null.
        JsonElement? boundary = _mount.Installation?.Status?.Other is { } other
            && other.TryGetValue("readBoundary", out JsonElement value)
            && value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty("reviewScopeKey", out JsonElement reported)
            && reported.ValueKind == JsonValueKind.Object
                ? reported
                : null;
        if (boundary is not { } key)
        {
            return "The site did not report its review-scope key; " + configure + ".";
        }

        // The site's key id counts only when it is a JSON string. The configured flag counts only
        // when it is JSON true.
        string? theirs = key.TryGetProperty("kid", out JsonElement kid)
            && kid.ValueKind == JsonValueKind.String
                ? kid.GetString()
                : null;
        bool configured = key.TryGetProperty("configured", out JsonElement hasKey)
            && hasKey.ValueKind == JsonValueKind.True;
        // A matching key id reports the guests as served, whatever the configured flag says. The
        // comparison is ordinal.
        if (string.Equals(theirs, ours.KeyId, StringComparison.Ordinal))
        {
            return "Served: the site verifies Ixrovik's review-scope key (" + ours.KeyId + ").";
        }

        // Three outcomes: configured with a non-empty kid means another key, configured without
        // one means an unusable key, and not configured means no key.
        return configured
            ? (theirs is { Length: > 0 }
                ? "Not served: the site verifies another review-scope key (" + theirs + "); " + configure + "."
                : "Not served: the site's review-scope key is not a valid public key; " + configure + ".")
            : "Not served: the site has no review-scope key; " + configure + ".";
    }

    /// <summary>
    /// The health detail for a package state.
    /// </summary>
    private string TierText(UmbracoPackageState state)
    {
        // The journal-off text adds the journal's reason in parentheses only when the site reports
        // a non-empty reason.
        return state switch
        {
            UmbracoPackageState.Ready =>
                "Tree, form, search and fenced editing: every write is checked against the package's revision journal.",
            UmbracoPackageState.JournalOff =>
                "journal-off: the Ixrovik.Umbraco package answers, but its revision journal is off"
                    + (_mount.Installation?.Status?.Journal?.Reason is { Length: > 0 } reason
                        ? " (" + reason + ")"
                        : "")
                    + ", so the mount is read-only (tree and form, no canvas, refreshed when opened).",
            _ =>
                "package-missing: the Ixrovik.Umbraco package does not answer on this site, so"
                    + " the mount is read-only (tree and form, no canvas, refreshed when opened).",
        };
    }

    /// <summary>The Umbraco sign-in client and its token lifetimes, in the report's words.</summary>
    private static string SignInText(IxrovikOidcStatus oidc)
    {
        // The client part is always first: IsOk gives "client registered", and otherwise the
        // reported state, or "client unknown" when the state is null.
        var parts = new List<string> { oidc.IsOk ? "client registered" : "client " + (oidc.State ?? "unknown") };
        if (oidc.AccessTokenLifetimeSeconds is { } access)
        {
            // Lifetimes are shown in whole seconds with invariant digits, so 300 gives "access
            // tokens 300 s".
            parts.Add("access tokens " + access.ToString(CultureInfo.InvariantCulture) + " s");
        }

        if (oidc.RefreshTokenLifetimeSeconds is { } refresh)
        {
            parts.Add("refresh tokens " + refresh.ToString(CultureInfo.InvariantCulture) + " s (sliding)");
        }

        if (oidc.AllowConcurrentLogins is { } concurrent)
        {
            parts.Add(concurrent
                ? "concurrent logins allowed"
                : "a password login revokes a person's other tokens, Ixrovik's included");
        }

        // Only the parts the status reports are joined, with "; " between them.
        return string.Join("; ", parts);
    }

    private readonly UmbracoStoreReads _reads;

    private readonly UmbracoMount _mount;
}

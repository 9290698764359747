/*
 * Connects to an Umbraco site through the given gateways and gathers the API user, the server
 * information, the package status and the languages into one record. The calls run in a fixed
 * order: user, server, version check, package status, mount-key check, the caller's installation
 * check, then languages. Each check throws before the calls after it are made. Any
 * UmbracoRefusedException raised in that sequence is turned into an
 * UmbracoConnectionRefusedException whose code and message start with a short name such as
 * "unreachable" or "credential-rejected". A package that does not answer is not an error: its
 * status becomes null, and Package then reports Missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// What connecting to an Umbraco site found: the API user, the server, the package's status and the site's languages.
/// </summary>
public sealed record UmbracoInstallation(
    UmbracoCurrentUser ServiceUser,
    UmbracoServerInformation Server,
    IxrovikStatus? Status,
    IReadOnlyList<UmbracoLanguage> Languages)
{
    /// <summary>The package's state: missing without a status, journal-off while its journal is not ready.</summary>
    public UmbracoPackageState Package => Status == null
        ? UmbracoPackageState.Missing
        : Status.JournalReady ? UmbracoPackageState.Ready : UmbracoPackageState.JournalOff;

    /// <summary>The installation id the package reports, if any.</summary>
    public Guid? Identity => Status?.Installation;

    /// <summary>
    /// Connects to the site: reads the API user and the server, refuses a server below the minimum
    /// version, a package set up for another mount and a refused installation, then reads the languages.
    /// </summary>
    public static async Task<UmbracoInstallation> ConnectAsync(
        UmbracoGateways service,
        MountIdentity mount,
        Func<Guid?, string?>? installationRefusal = null,
        CancellationToken cancellationToken = default)
    {
        // Both arguments are checked before any request is sent.
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(mount);
        try
        {
            UmbracoCurrentUser user = await service.Management.GetCurrentUserAsync(cancellationToken).ConfigureAwait(false);
            UmbracoServerInformation server = await service.Management.GetServerInformationAsync(cancellationToken).ConfigureAwait(false);
            // The version check runs before the status read, so a server below the minimum is
            // refused without a call to the package.
            if (!server.MeetsMinimum)
            {
                // The label falls back from Release to Version to fixed text: Release null and
                // Version "" give "an unnamed release".
                string running = server.Release?.ToString()
                    ?? (string.IsNullOrWhiteSpace(server.Version) ? "an unnamed release" : server.Version);
                throw new UmbracoConnectionRefusedException(
                    "version-too-old",
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "version-too-old: this Umbraco runs {0}; Ixrovik needs Umbraco {1} or later (document PATCH and the 17.6.2 and 17.7.1 security fixes).",
                        running,
                        UmbracoConnectionSettings.MinimumUmbracoVersion),
                    null);
            }

            // Null here means the package is missing. Other refusals from the status read
            // propagate to the catch below.
            IxrovikStatus? status = await ReadStatusAsync(service, cancellationToken).ConfigureAwait(false);
            // The mismatch check applies only when the site reports State "ok" with a non-empty
            // MountKey. A null status, another state or an empty key skips it. The comparison is
            // ordinal, so "Blog" against "blog" is refused.
            if (status?.Mount is { State: "ok", MountKey: { Length: > 0 } siteMountKey }
                && !string.Equals(siteMountKey, mount.Key.Value, StringComparison.Ordinal))
            {
                throw new UmbracoConnectionRefusedException(
                    "mount-key-mismatch",
                    $"mount-key-mismatch: the Ixrovik.Umbraco package on this site is set up for mount '{siteMountKey}' "
                        + $"(Ixrovik:Umbraco:MountKey), and this mount is '{mount.Key.Value}'. Change one of the two.",
                    null)
                {
                    SiteMountKey = siteMountKey,
                };
            }

            // The callback receives the reported installation id, which is null without a status.
            // Any non-null string it returns refuses the connection with that text as the message.
            // Without a callback, this check never refuses.
            string? refusal = installationRefusal?.Invoke(status?.Installation);
            if (refusal != null)
            {
                throw new UmbracoConnectionRefusedException("installation-changed", refusal, null);
            }

            // A single call is made with 0 and 100. The Items of that one page become Languages,
            // and no further page is requested.
            UmbracoPaged<UmbracoLanguage> languages = await service.Management
                .GetLanguagesAsync(0, 100, cancellationToken)
                .ConfigureAwait(false);
            return new UmbracoInstallation(user, server, status, languages.Items);
        }
        catch (UmbracoRefusedException refused)
        {
            // Only UmbracoRefusedException is renamed here. Any other exception leaves the method
            // unchanged.
            throw Named(refused);
        }
    }

    /// <summary>The package's status, or null when the package does not answer.</summary>
    internal static async Task<IxrovikStatus?> ReadStatusAsync(UmbracoGateways service, CancellationToken cancellationToken)
    {
        try
        {
            return await service.Package.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused) when (refused.Kind == UmbracoRefusalKind.PackageMissing)
        {
            return null;
        }
    }

    /// <summary>A refused request, named as a connection refusal.</summary>
    private static UmbracoConnectionRefusedException Named(UmbracoRefusedException refused)
    {
        // Maps each refusal kind to a connection code and message, and keeps the original as the
        // inner exception.
        switch (refused.Kind)
        {
            case UmbracoRefusalKind.Unreachable:
                return new UmbracoConnectionRefusedException(
                    "unreachable",
                    "unreachable: the Umbraco site does not answer at this address (" + refused.Refusal.Reason + ").",
                    refused);
            case UmbracoRefusalKind.HttpsRequired:
                return new UmbracoConnectionRefusedException(
                    "https-required",
                    "https-required: this Umbraco issues tokens over HTTPS only (Umbraco:CMS:Global:UseHttps); use its https address, or set UseHttps=false on a site that is reached over plain HTTP.",
                    refused);
            case UmbracoRefusalKind.CredentialRejected:
            // A rejected credential and a refused token share one code and one message.
            case UmbracoRefusalKind.TokenRefused:
                return new UmbracoConnectionRefusedException(
                    "credential-rejected",
                    "credential-rejected: Umbraco refused the API user's client credentials (check the client id and secret, and that the API user is enabled).",
                    refused);
            default:
                // The HTTP status is written with invariant digits, so a 503 gives "(503)".
                // Without a status the text reads "no answer".
                string answer = refused.Refusal.Status is { } code
                    ? code.ToString(CultureInfo.InvariantCulture)
                    : "no answer";
                return new UmbracoConnectionRefusedException(
                    "refused",
                    $"refused: Umbraco answered {refused.Refusal.Method} {refused.Refusal.Path} with {refused.Kind} ({answer}): {refused.Refusal.Reason}",
                    refused);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Contentful.Server.SignIn;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security.OAuth;

namespace Ixrovik.Contentful.Server.Integration;

/// <summary>
/// Contentful's half of the shared mount-settings routes: what connecting means here (Contentful
/// OAuth or a pasted Preview token against one space and environment), the public connection shown
/// in the snapshot, and the retirement of the OAuth attempt once the mount is connected.
/// </summary>
internal sealed class ContentfulMountSettingsRoutes(ILogger<ContentfulMountSettingsRoutes> logger)
    : IMountSettingsRoutes<ContentfulMountSettings, ContentfulMountConnectionRequest>
{
    private static string CmsName => ContentfulMountProvider.LifecycleTexts.CmsName;

    /// <summary>The public OAuth app and its callback URI.</summary>
    public async Task<IReadOnlyDictionary<string, object?>> DescribeAsync(HttpContext context, bool requiresSql)
    {
        // With requiresSql set, no OAuth client is loaded and the app is reported as null.
        if (requiresSql)
            return new Dictionary<string, object?>(StringComparer.Ordinal) { ["oauthApp"] = null };

        ContentfulOAuthClient vault = await ContentfulOAuthClients.Source(context.RequestServices)
            .GetAsync(context.RequestAborted)
            .ConfigureAwait(false);
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["oauthApp"] = ContentfulIntegrationEndpoints.PublicOAuthApp(vault),
            ["oauthRedirectUri"] = ContentfulOAuthClient.RedirectUri(context.Request),
        };
    }

    /// <summary>What the snapshot shows of the connection; never a token or a secret.</summary>
    public object? PublicConnection(MountSettingsTarget<ContentfulMountSettings> target)
    {
        // A target with no stored connection shows as null rather than an empty object.
        ContentfulConnectionRecord? record = ContentfulMountTargets.Connection(target);
        return record is null ? null : new
        {
            mountKey = target.Summary.MountKey,
            storeId = ContentfulMountTargets.Bind(record).StoreId,
            record.SpaceId,
            record.Environment,
            apiKeyId = record.ApiKeyId,
            apiKeyName = record.ApiKeyName,
            record.Source,
            record.MountRevision,
            record.Revision,
            record.UpdatedAtUtc,
            mapping = record.Mapping,
        };
    }

    /// <summary>
    /// Validates the connection request and turns it into a mount-settings change. OAuth mints an API
    /// key on Contentful's side first; once the change is committed the attempt is retired, and the
    /// key the change could not store is removed on a compensating path.
    /// </summary>
    public async Task<MountSettingsChange<ContentfulMountSettings>> PrepareAsync(
        HttpContext context, MountSettings<ContentfulMountSettings> settings,
        MountSettingsTarget<ContentfulMountSettings> target, ContentfulMountConnectionRequest request)
    {
        string mountKey = target.Summary.MountKey;
        CancellationToken cancellationToken = context.RequestAborted;
        ContentfulContentMapping mapping = ContentfulContentMapping.Normalize(request.Mapping);
        string source = (request.Source ?? string.Empty).Trim().ToLowerInvariant();

        // Source is trimmed and lowercased first, so " OAuth " passes and a missing source becomes
        // empty and is refused here.
        if (source is not ("oauth" or "manual"))
            return Invalid("Source must be oauth or manual.");
        if (string.IsNullOrWhiteSpace(request.SpaceId) || string.IsNullOrWhiteSpace(request.Environment))
            return Invalid("A concrete Contentful space and environment are required.");
        string spaceId = request.SpaceId.Trim();
        // The store id below is derived from the trimmed space and normalized environment, so both
        // must be settled before the availability check.
        string environment = ContentfulLinkScope.NormalEnvironment(request.Environment.Trim());

        // No API verdict on a read-only store: the single writer enforces the same rule a lock later.
        await settings.RequireStoreAvailableAsync(mountKey, ContentfulMountCodec.StoreIdOf(spaceId, environment), cancellationToken)
            .ConfigureAwait(false);

        // Manual setup stores the pasted Preview token with no key id, name or delivery token.
        if (source == "manual")
        {
            if (string.IsNullOrWhiteSpace(request.PreviewToken))
                return Invalid("A Preview token is required for manual setup.");
            // Nothing was minted, so refusal cleanup has nothing to do.
            return MountSettingsChange<ContentfulMountSettings>.Of(
                ContentfulMountCodec.Encode(spaceId, environment, null, null, null, request.PreviewToken, source, mapping));
        }

        // OAuth: bind the result of the sign-in attempt to this viewer and this mount, then create one
        // API key for the space with the token the sign-in produced.
        if (!Guid.TryParse(request.AttemptId, out Guid attemptId))
            return Invalid("A valid OAuth attempt id is required.");
        if (!ContentfulIntegrationEndpoints.TrySubject(context.User, out Guid subjectId))
            return Refused(Results.Unauthorized());

        // Defaults to the mount being changed; it differs only when the sign-in was started for
        // another key.
        string attemptMountKey = mountKey;
        if (request.AttemptMountKey is { Length: > 0 } attemptedKey && !string.Equals(attemptedKey, mountKey, StringComparison.Ordinal))
        {
            // Only a brand-new mount (revision 0) takes an authorization made for another key, and
            // that key must still be free.
            if (request.ExpectedMountRevision != 0)
                return Invalid("Only a new mount takes an authorization made for another mount key.");
            // From here the target is the mount the authorization was made for, and the lookups
            // and checks that follow use it.
            attemptMountKey = MountKey.Parse(request.AttemptMountKey).Value;
            target = await settings.ResolveAsync(attemptMountKey, cancellationToken).ConfigureAwait(false);
            // A read-only target, or one that has gained a revision since the sign-in, no longer
            // matches what was authorized.
            if (target.Summary.ReadOnly || target.Summary.MountRevision != 0)
                return Refused(MountSettingsAnswers.Refused(CmsName, 409, "refused",
                    "The authorization was made for a mount that exists now; authorize again."));
        }

        OAuthAttemptStore attempts = context.RequestServices.GetRequiredKeyedService<OAuthAttemptStore>("contentful");
        // The attempt must be completed by this subject, for "connect", on the attempt's key, and
        // at the expected revision; an attempt for another key is always looked up at revision 0.
        OAuthAttemptRecord? attempt = await attempts
            .GetCompletedAsync(attemptId, subjectId, "connect", attemptMountKey,
                attemptMountKey == mountKey ? request.ExpectedMountRevision : 0, cancellationToken)
            .ConfigureAwait(false);
        // A missing attempt and one with no token get the same not-found answer.
        if (attempt?.Token is not { Length: > 0 } managementToken)
            return Refused(Results.NotFound());

        ContentfulApiKey createdKey;
        try
        {
            using ContentfulOrganizationClient client = ContentfulIntegrationEndpoints.OrganizationClient(context);
            // The key is created on Contentful's side before anything is saved, so every later
            // refusal of this change relies on the compensation to remove it.
            createdKey = await client.CreateApiKeyAsync(managementToken, spaceId, environment,
                $"Ixrovik {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC").ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException)
        {
            // Refusal to create an API key becomes a 403 that points the editor to manual setup.
            return Refused(MountSettingsAnswers.Refused(CmsName, 403, "api-key-refused",
                "Your Contentful account cannot create API keys. Use manual Preview-token setup instead."));
        }
        catch (HttpRequestException failure)
        {
            // Other HTTP failures become a 409 carrying the failure message.
            return Refused(MountSettingsAnswers.Refused(CmsName, 409, "refused",
                failure.Message));
        }

        // After commit the connected callback runs; on failure the compensation deletes the
        // created key, and the final text names that key for the cleanup report.
        return MountSettingsChange<ContentfulMountSettings>.Of(
            ContentfulMountCodec.Encode(spaceId, environment, createdKey.Id, createdKey.Name,
                createdKey.DeliveryToken, createdKey.PreviewToken, source, mapping),
            null,
            (after, token) => ConnectedAsync(context.RequestServices, attempts, attempt.Id, after, subjectId, managementToken, token),
            // Compensation: removes the key this attempt created, with the token that created it.
            async token =>
            {
                using ContentfulOrganizationClient cleanup = ContentfulIntegrationEndpoints.OrganizationClient(context);
                // Deletion reuses the management token from the attempt, since that is the grant
                // that created the key.
                await cleanup.DeleteApiKeyAsync(managementToken, spaceId, createdKey.Id, token).ConfigureAwait(false);
            },
            $"the API key '{createdKey.Name}' (id {createdKey.Id}) in space '{spaceId}'");
    }

    /// <summary>Retires the attempt and links the connecting person to the mount.</summary>
    private async Task ConnectedAsync(IServiceProvider services, OAuthAttemptStore attempts,
        Guid attemptId, MountSettingsTarget<ContentfulMountSettings> after, Guid subjectId,
        string managementToken, CancellationToken cancellationToken)
    {
        // Neither step may fail the request: the mount is already committed as connected, so
        // failures are only logged.
        try
        {
            await attempts.ExpireAsync(attemptId, cancellationToken).ConfigureAwait(false);
        }
        catch (Microsoft.Data.SqlClient.SqlException failure)
        {
            // The mount is already committed as connected; this attempt simply times out.
            logger.LogWarning(failure, "The Contentful authorization attempt {AttemptId} could not be ended after connecting.", attemptId);
        }

        try
        {
            // Cancellation is not caught here, so it still propagates; every other failure only
            // logs a warning.
            await ContentfulIntegrationAuthorization.LinkConnectingPersonAsync(services, after, subjectId, managementToken, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            logger.LogWarning(failure, "Mount {MountKey} is connected, but its connecting person could not be linked.", after.Summary.MountKey);
        }
    }

    private static MountSettingsChange<ContentfulMountSettings> Invalid(string message)
        => Refused(MountSettingsAnswers.Refused(CmsName, 400, "invalid-request", message));

    private static MountSettingsChange<ContentfulMountSettings> Refused(IResult refusal) => MountSettingsChange<ContentfulMountSettings>.Refused(refusal);
}

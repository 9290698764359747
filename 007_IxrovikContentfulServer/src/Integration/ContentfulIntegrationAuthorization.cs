/*
 * Runs the Contentful OAuth flow that either connects a mount or links a person's Contentful
 * account to one. The challenge records a pending attempt with a random secret in the attempt
 * store. It then puts the serialized state and that secret into the authentication properties, so
 * the callback can read them back. On the callback, ValidateAsync re-checks the attempt and the
 * mount target. CompleteAsync then consumes the attempt with the secret and access token, and for
 * link flows it re-checks the store binding, fetches the Contentful user and writes the token to
 * the linked-token vault. Success and failure both end as a completion URL built by
 * CmsLinkCallback and tagged with the flow name.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Contentful.Server.SignIn;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security.OAuth;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Contentful.Server.Integration;

internal sealed class ContentfulIntegrationAuthorization : IContentfulIntegrationAuthorization
{
    /// <summary>
    /// Value of the "ixrovik:mode" item that marks properties as belonging to this flow;
    /// IsIntegration compares against it ordinally.
    /// </summary>
    public const string Mode = "integration";
    private const string StateItemKey = "ixrovik:integration";
    private const string SecretItemKey = "ixrovik:attempt_secret";
    /// <summary>
    /// Passed to the attempt store as the lifetime of each pending attempt created by
    /// ChallengeAsync.
    /// </summary>
    private static readonly TimeSpan AttemptLifetime = TimeSpan.FromMinutes(15);

    public static bool IsIntegration(AuthenticationProperties? properties)
    {
        // Null properties, a missing mode item, or any other mode value all give false.
        return properties is not null
            && properties.Items.TryGetValue("ixrovik:mode", out var mode)
            && string.Equals(mode, Mode, StringComparison.Ordinal);
    }

    public static async Task<IResult> ChallengeAsync(
        HttpContext context,
        OAuthAttemptStore attempts,
        Guid subjectId,
        string purpose,
        MountSettingsTarget<ContentfulMountSettings> target)
    {
        // Only link attempts capture a store id and scope; connect attempts record null for both.
        var link = purpose == PendingAuthorizationPurpose.Link;
        var binding = ContentfulMountTargets.Binding(target);
        var attemptId = Guid.NewGuid();
        // 32 random bytes, Base64Url-encoded, saved both with the attempt and in the round-tripped
        // properties; CompleteAsync must present it back when consuming the attempt.
        var secret = WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        var storeId = link ? binding?.StoreId : null;
        await attempts.CreateAsync(
            attemptId,
            subjectId,
            purpose,
            secret,
            AttemptLifetime,
            target.Summary.MountKey,
            target.Summary.MountRevision,
            storeId,
            link && binding is not null ? ContentfulLinkScope.Of(binding.SpaceId, binding.ConcreteEnvironmentId) : null,
            context.RequestAborted).ConfigureAwait(false);
        // The state repeats the attempt's lookup keys so the callback can find the attempt from
        // the properties alone.
        var properties = Properties(new ContentfulOAuthState(
            attemptId,
            subjectId,
            purpose,
            target.Summary.MountKey,
            target.Summary.MountRevision,
            storeId
        ), secret);
        // Copies popup information from the request into the properties so PopupOf can recover it
        // at completion or failure.
        CmsLinkCallback.CarryPopup(context.Request, properties);
        return Results.Challenge(properties, [ContentfulSignInScheme.SchemeName]);
    }

    /// <summary>
    /// Builds the properties that travel through the OAuth round trip: a fixed redirect to
    /// "/ixrovik", the mode marker, the JSON state and the attempt secret.
    /// </summary>
    internal static AuthenticationProperties Properties(ContentfulOAuthState state, string secret)
    {
        return new AuthenticationProperties
        {
            RedirectUri = "/ixrovik",
            Items =
            {
                ["ixrovik:mode"] = Mode,
                [StateItemKey] = JsonSerializer.Serialize(state),
                [SecretItemKey] = secret
            }
        };
    }

    /// <summary>
    /// Throws unless a pending attempt matches all five state values. For link, the mount's current
    /// binding store id must still equal the one captured at challenge. For connect, the mount must
    /// still be settings-managed at the captured revision.
    /// </summary>
    public async Task ValidateAsync(HttpContext context, AuthenticationProperties properties)
    {
        var state = Payload(properties);
        var services = context.RequestServices;
        var attempt = await services
            .GetRequiredKeyedService<OAuthAttemptStore>("contentful")
            .GetPendingAsync(state.AttemptId, state.SubjectId, state.Purpose, state.MountKey, state.TargetMountRevision, context.RequestAborted)
            .ConfigureAwait(false);
        if (attempt is null)
        {
            throw new InvalidOperationException("The Contentful authorization target is invalid or stale.");
        }
        var mounts = ContentfulMountTargets.Require(services);
        if (state.Purpose == PendingAuthorizationPurpose.Link)
        {
            var target = await ContentfulMountTargets.RequireLinkTargetAsync(
                    mounts,
                    state.MountKey,
                    state.TargetMountRevision,
                    context.RequestAborted)
                .ConfigureAwait(false);
            // string.Equals treats two nulls as equal, so a link target with no binding passes
            // when none was captured.
            if (!string.Equals(ContentfulMountTargets.Binding(target)?.StoreId, state.TargetStoreId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The Contentful authorization target changed.");
            }
        }
        else
        {
            await mounts.RequireSettingsManagedAsync(
                state.MountKey,
                state.TargetMountRevision,
                context.RequestAborted).ConfigureAwait(false);
        }
    }

    public async Task<string> CompleteAsync(
        HttpContext context,
        AuthenticationProperties properties,
        string accessToken,
        HttpClient backchannel)
    {
        var state = Payload(properties);
        // Payload has already thrown on bad state; a missing or empty secret is rejected before
        // the store is touched.
        if (!properties.Items.TryGetValue(SecretItemKey, out var secret) || string.IsNullOrEmpty(secret))
        {
            throw new InvalidOperationException("The Contentful authorization state carries no attempt secret.");
        }
        var services = context.RequestServices;
        var cancellationToken = context.RequestAborted;
        // Consuming checks the secret against the attempt and records the access token; the
        // returned attempt supplies the scope and store id used below.
        var attempt = await services.GetRequiredKeyedService<OAuthAttemptStore>("contentful")
            .ConsumeCallbackAsync(state.AttemptId, state.SubjectId, state.Purpose, secret, accessToken, state.MountKey,
                state.TargetMountRevision, state.TargetStoreId, cancellationToken).ConfigureAwait(false);
        var popup = CmsLinkCallback.PopupOf(properties);
        // Connect flows stop here with a URL carrying the attempt id; no user lookup or vault
        // write happens on this path.
        if (state.Purpose != PendingAuthorizationPurpose.Link)
        {
            return CompletionUrl(context.Request, attempt.Id, null, false, state.MountKey, popup, state.Purpose);
        }
        // A link attempt needs the scope recorded at challenge; without it there is nothing to
        // link under.
        if (string.IsNullOrWhiteSpace(attempt.TargetScope))
        {
            throw new InvalidOperationException("The Contentful link target is incomplete.");
        }
        var mounts = ContentfulMountTargets.Require(services);
        var current = await ContentfulMountTargets.RequireLinkTargetAsync(
            mounts,
            state.MountKey,
            state.TargetMountRevision,
            cancellationToken).ConfigureAwait(false);
        // Compared against the store id stored on the attempt, so a binding change between
        // challenge and callback aborts the link.
        if (!string.Equals(ContentfulMountTargets.Binding(current)?.StoreId, attempt.TargetStoreId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The Contentful authorization target changed before linking.");
        }
        var options = services.GetRequiredService<IOptions<ContentfulSignInOptions>>().Value;
        var user = await CurrentUserAsync(
            backchannel,
            options.ManagementApiBaseUrl,
            accessToken,
            cancellationToken).ConfigureAwait(false);
        // Settings-owned mounts link through the mount-specific helper keyed by store id. Any
        // other owner links the token under provider "contentful" and the attempt's scope.
        if (string.Equals(current.Summary.Owner, MountSettingsSummary.SettingsOwner, StringComparison.Ordinal))
        {
            await ContentfulMountLinks.LinkForMountAsync(
                    services.GetRequiredService<Ixrovik.Server.Security.ILinkedCmsTokenVault>(),
                    state.MountKey,
                    state.TargetMountRevision,
                    attempt.TargetStoreId!,
                    state.SubjectId,
                    accessToken,
                    user.Id,
                    user.Email,
                    Ixrovik.Server.Security.LinkedAccountOrigin.AccountLink,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            await services.GetRequiredService<Ixrovik.Server.Security.ILinkedCmsTokenVault>().LinkAsync(
                state.SubjectId,
                "contentful",
                attempt.TargetScope,
                accessToken,
                user.Id,
                user.Email,
                Ixrovik.Server.Security.LinkedAccountOrigin.AccountLink,
                cancellationToken).ConfigureAwait(false);
        }
        // The linked success URL carries no attempt id.
        return CompletionUrl(context.Request, null, error: null, linked: true,
            mountKey: state.MountKey, popup: popup, purpose: state.Purpose);
    }

    /// <summary>
    /// Returns null for properties not marked with this mode, so callers can tell other flows
    /// apart. Payload errors are swallowed so that a failure URL is still built, only without a
    /// mount key or flow.
    /// </summary>
    public static string? FailureRoute(HttpRequest request, AuthenticationProperties? properties,
        bool? denied = null, string? code = null)
    {
        if (!IsIntegration(properties))
        {
            return null;
        }
        var mountKey = (string?)null;
        var purpose = (string?)null;
        try
        {
            var state = Payload(properties!);
            mountKey = state.MountKey;
            purpose = state.Purpose;
        }
        catch (InvalidOperationException)
        {
        }
        // When the caller does not say, a missing or empty "code" query parameter counts as
        // denial: no code gives "authorization-denied", a present code gives
        // "authorization-failed". An explicit code always wins.
        var denial = denied ?? string.IsNullOrEmpty(request.Query["code"]);
        var error = code ?? (denial ? "authorization-denied" : "authorization-failed");
        return CompletionUrl(request, null, error: error, mountKey: mountKey,
            popup: CmsLinkCallback.PopupOf(properties!), purpose: purpose);
    }

    public static string CompletionUrl(HttpRequest request, Guid? attempt, string? error,
        bool linked = false, string? mountKey = null, PopupFlow? popup = null, string? purpose = null)
    {
        return CmsLinkCallback.CompletionUrl(request, "contentful",
            attempt, error, linked, mountKey, popup, FlowOf(purpose));
    }

    /// <summary>
    /// Only Connect and Link map to a flow name; any other purpose, including null, gives null.
    /// </summary>
    private static string? FlowOf(string? purpose)
    {
        return purpose switch
        {
            PendingAuthorizationPurpose.Connect => "connect",
            PendingAuthorizationPurpose.Link => "link",
            _ => null
        };
    }

    /// <summary>
    /// Missing or empty state, a JSON null, an invalid mount key, or a purpose other than Connect
    /// or Link all raise the same InvalidOperationException, which is the type FailureRoute
    /// catches.
    /// </summary>
    private static ContentfulOAuthState Payload(AuthenticationProperties properties)
    {
        var state = properties.Items.TryGetValue(StateItemKey, out var payload) && !string.IsNullOrEmpty(payload)
            ? JsonSerializer.Deserialize<ContentfulOAuthState>(payload)
            : null;
        if (state is null || !MountKey.IsValid(state.MountKey) || state.Purpose is not (
            PendingAuthorizationPurpose.Connect or PendingAuthorizationPurpose.Link))
        {
            throw new InvalidOperationException("The Contentful authorization state is invalid.");
        }
        return state;
    }

    /// <summary>
    /// Returns without doing anything when the mount has no binding store id (null or empty) or is
    /// not settings-owned. Otherwise it looks up the Contentful user over the scheme's backchannel
    /// and links the token with the MountConnect origin.
    /// </summary>
    internal static async Task LinkConnectingPersonAsync(IServiceProvider services, MountSettingsTarget<ContentfulMountSettings> mount,
        Guid subjectId, string accessToken, CancellationToken cancellationToken)
    {
        var storeId = ContentfulMountTargets.Binding(mount)?.StoreId;
        if (storeId is null or { Length: 0 }
            || !string.Equals(mount.Summary.Owner, MountSettingsSummary.SettingsOwner, StringComparison.Ordinal))
        {
            return;
        }
        var options = services.GetRequiredService<IOptions<ContentfulSignInOptions>>().Value;
        var user = await CurrentUserAsync(SchemeBackchannel(services), options.ManagementApiBaseUrl, accessToken, cancellationToken).ConfigureAwait(false);
        await ContentfulMountLinks.LinkForMountAsync(
                services.GetRequiredService<Ixrovik.Server.Security.ILinkedCmsTokenVault>(),
                mount.Summary.MountKey,
                mount.Summary.MountRevision,
                storeId,
                subjectId,
                accessToken,
                user.Id,
                user.Email,
                Ixrovik.Server.Security.LinkedAccountOrigin.MountConnect,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static HttpClient SchemeBackchannel(IServiceProvider services)
    {
        // Reads the named OAuth options registered for the Contentful scheme; a missing
        // backchannel there means the scheme was not set up on this host.
        var options = services.GetRequiredService<IOptionsMonitor<OAuthOptions>>()
            .Get(ContentfulSignInScheme.SchemeName);
        return options.Backchannel
            ?? throw new InvalidOperationException("The Contentful sign-in scheme is not composed on this host.");
    }

    /// <summary>
    /// Calls the Management API's users/me endpoint with the bearer token. A non-success status or
    /// an unparseable identity both throw, so callers never link without a verified user id.
    /// </summary>
    private static async Task<ContentfulUserInfo> CurrentUserAsync(
        HttpClient backchannel,
        string managementApiBaseUrl,
        string token,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            managementApiBaseUrl.TrimEnd('/') + "/users/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await backchannel
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("Contentful could not verify the linked identity.");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        return ContentfulLoginPipeline.ParseUserInfo(document.RootElement)
            ?? throw new InvalidOperationException("Contentful returned no stable user identity.");
    }
}

/// <summary>
/// The JSON payload carried in the properties; TargetStoreId is null for connect flows and for link
/// targets without a binding.
/// </summary>
internal sealed record ContentfulOAuthState(Guid AttemptId, Guid SubjectId, string Purpose, string MountKey, int TargetMountRevision, string? TargetStoreId);

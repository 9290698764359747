/*
 * Maps the HTTP endpoints of the Contentful integration under one route prefix: saving an
 * administrator-supplied OAuth client, starting OAuth for a mount either to connect it or to link
 * an account, listing spaces and environments with a finished attempt's token, and previewing a
 * content mapping. Each handler checks the caller's rights and decodes the mount key. It then
 * takes its SQL-backed stores from the request services and answers "requires SQL" or 404 when
 * they are absent. Known exceptions become refusal results with a status code and a machine code.
 * Attempts started with purpose "connect" are read back later by the space, environment and
 * preview handlers. Those reads match on subject, purpose, mount key and mount revision.
 */
using System.Security.Claims;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Contentful.Server.SignIn;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.OAuth;
using Ixrovik.Server.Security.SignIn;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Contentful.Server.Integration;

/// <summary>
/// Contentful's integration endpoints: administrator-owned OAuth app
/// registration, per-mount OAuth connection, mount-bound account linking and
/// setup reads.
/// </summary>
internal static class ContentfulIntegrationEndpoints
{
    /// <summary>
    /// MapContentfulIntegration passes this to MapGroup, so every route path below is relative to
    /// it.
    /// </summary>
    internal const string Prefix = "/ixrovik/integrations/contentful";

    /// <summary>
    /// Computed once, when the type initializes, from the shared sign-in path builder for the
    /// "contentful" integration key.
    /// </summary>
    internal static readonly string CompletionPath =
        CmsSignInPaths.IntegrationCompletion("contentful");

    /// <summary>
    /// Read from the provider's lifecycle texts on each access and used as the subject of the
    /// refusal answers.
    /// </summary>
    private static string CmsName => ContentfulMountProvider.LifecycleTexts.CmsName;

    /// <summary>
    /// Registers the mount routes first and then the OAuth-app POST. The POST checks rights,
    /// storage and configuration before it validates the body.
    /// </summary>
    public static void MapContentfulIntegration(this WebApplication app)
    {
        var group = app.MapGroup(Prefix);
        MapMountRoutes(group);

        group.MapPost("/oauth-app", async (
            HttpContext context,
            ContentfulOAuthAppRequest request) =>
        {
            // The administrator check comes before the subject check, so a non-administrator gets
            // the administrator refusal rather than 401.
            if (RefuseAdminMutation(context) is { } refused) return refused;
            if (!TrySubject(context.User, out var subjectId)) return Results.Unauthorized();

            // A null store means no SQL storage is set up, which is answered with the shared
            // "requires SQL" result.
            var store = ContentfulStorage.Apps(context.RequestServices);
            if (store is null) return MountSettingsAnswers.RequiresSql(CmsName);

            var options = context.RequestServices.GetRequiredService<IOptions<ContentfulSignInOptions>>().Value;
            // A client supplied by configuration blocks the write: the answer is 409
            // oauth-app-configured, and the store is not touched.
            if (ContentfulOAuthClientSource.FromConfiguration(options) is not null)
            {
                return OAuthAppRefused(409, "oauth-app-configured",
                    "The Contentful OAuth app is set by configuration " +
                    "(Ixrovik:Security:Contentful:ClientId); change it there.");
            }

            try
            {
                // Thrown inside the try so that it reaches the ArgumentException branch below,
                // along with any ArgumentException from UpsertAsync, and becomes 400
                // invalid-request.
                if (string.IsNullOrWhiteSpace(request.ClientId) ||
                    string.IsNullOrWhiteSpace(request.ClientSecret))
                {
                    throw new ArgumentException("Contentful client ID and client secret are required.");
                }

                // ExpectedRevision is passed to the store. A mismatch comes back as
                // OAuthAppConflictException, answered with 409 oauth-app-changed and the current
                // revision so the client can retry.
                var saved = await store.UpsertAsync(
                    ContentfulMountProvider.ProviderKey,
                    request.ClientId,
                    request.ClientSecret,
                    request.ExpectedRevision,
                    request.MutationId,
                    subjectId,
                    context.RequestAborted).ConfigureAwait(false);
                // Only the client ID, revision and timestamp are echoed; the submitted secret is
                // not in the response.
                return Results.Ok(new
                {
                    clientId = saved.ClientId,
                    revision = saved.Revision,
                    updatedAtUtc = saved.UpdatedAtUtc
                });
            }
            catch (OAuthAppConflictException conflict)
            {
                return OAuthAppRefused(409, "oauth-app-changed", conflict.Message,
                    ("currentRevision", conflict.CurrentRevision));
            }
            catch (SqlException failure)
            {
                return MountSettingsAnswers.StorageFailure(context, failure,
                    "The Contentful OAuth app could not be persisted.");
            }
            catch (ArgumentException failure)
            {
                return OAuthAppRefused(400, "invalid-request", failure.Message);
            }
        });
    }

    /// <summary>Refusal codes of the OAuth-app endpoint, without a mount vocabulary.</summary>
    private static IResult OAuthAppRefused(
        int status, string code, string message, params (string Name, object Value)[] extra) =>
        MountSettingsAnswers.Refusal(
            status == StatusCodes.Status409Conflict
                ? "The Contentful OAuth app was not saved"
                : "The Contentful OAuth app is not valid",
            status, code, message, extra);

    /// <summary>
    /// Creates a new client on each call, pointed at the configured management API base URL. The
    /// handlers below dispose it with a using declaration.
    /// </summary>
    internal static ContentfulOrganizationClient OrganizationClient(HttpContext context) =>
        new(context.RequestServices
            .GetRequiredService<IOptions<ContentfulSignInOptions>>().Value.ManagementApiBaseUrl);

    /// <summary>
    /// Projects a client into an anonymous object holding only these four fields; null stays null.
    /// </summary>
    internal static object? PublicOAuthApp(ContentfulOAuthClient? app) => app is null
            ? null
            : new
            {
                clientId = app.ClientId,
                revision = app.Revision,
                updatedAtUtc = app.UpdatedAtUtc,
                source = app.Source
            };

    /// <summary>Mutating endpoints serve administrators only.</summary>
    internal static IResult? RefuseAdminMutation(HttpContext context) =>
        AdministratorRequests.RefuseMutation(context);

    /// <summary>
    /// The signed-in subject identifier, or false.
    /// </summary>
    internal static bool TrySubject(ClaimsPrincipal principal, out Guid subjectId) =>
        IxrovikSession.TryGetSubjectId(principal, out subjectId);

    internal static bool IsAdministrator(ClaimsPrincipal principal) =>
        AdministratorRequests.IsAdministrator(principal);

    private static void MapMountRoutes(RouteGroupBuilder group)
    {
        // The generic mount-settings routes are registered on the same group, typed with the
        // Contentful settings and connection-request shapes.
        MountSettingsEndpoints.MapMountSettings<
            ContentfulMountSettings,
            ContentfulMountConnectionRequest>(group);

        group.MapGet("/mounts/{mountKey}/oauth/authorize", BeginMountAuthorizationAsync);
        // The guid constraint means a non-GUID id does not match the route, so the handlers always
        // receive a parsed Guid.
        group.MapGet("/mounts/{mountKey}/oauth/attempts/{id:guid}/spaces", GetMountSpacesAsync);
        group.MapGet(
            "/mounts/{mountKey}/oauth/attempts/{id:guid}/spaces/{spaceId}/environments",
            GetMountEnvironmentsAsync);

        group.MapPost("/mounts/{mountKey}/mapping/preview", PreviewMountMappingAsync);
    }

    /// <summary>
    /// Starts OAuth for a mount. Purpose "link", compared case-insensitively, makes it a link
    /// attempt; any other value means administrator connect. For example, "LINK" gives link = true,
    /// while "connect" or an empty value gives link = false.
    /// </summary>
    private static async Task<IResult> BeginMountAuthorizationAsync(
        HttpContext context,
        string mountKey,
        string purpose)
    {
        var link = string.Equals(
            purpose, "link", StringComparison.OrdinalIgnoreCase);
        // Created before the key is decoded so that a link request whose key fails to decode is
        // still answered in link form; MountKey is filled in once decoding succeeds.
        var linkAnswers = PersonLinkStartAnswers.For(
            context, "contentful", ContentfulIntegrationEndpoints.CmsName);

        try
        {
            mountKey = MountRouteKey.Decode(mountKey);
        }
        catch (ArgumentException refused)
        {
            return Refuse(400, "invalid-request", refused.Message);
        }

        // A link attempt is the linking user themself; everything else is
        // administrator setup.
        linkAnswers.MountKey = mountKey;
        Guid subjectId;
        // For a link, MayLink both checks the user and supplies subjectId. For connect, the user
        // must be an authenticated administrator (otherwise 403) and must carry a subject id
        // (otherwise 401).
        if (link)
        {
            if (!MountAccountLinkRule.MayLink(context.User, out subjectId))
            {
                return Results.Forbid();
            }
        }
        else if (context.User.Identity?.IsAuthenticated != true ||
                 !IsAdministrator(context.User))
        {
            return Results.Forbid();
        }
        else if (!TrySubject(context.User, out subjectId))
        {
            return Results.Unauthorized();
        }

        // Both stores are SQL-backed. Without either one, the answer uses the link or the settings
        // vocabulary according to the purpose.
        var attempts = ContentfulStorage.Attempts(context.RequestServices);
        var settings = MountSettings<ContentfulMountSettings>.Of(context.RequestServices);
        if (attempts is null || settings is null)
        {
            return link
                ? linkAnswers.RequiresSql()
                : MountSettingsAnswers.RequiresSql(ContentfulIntegrationEndpoints.CmsName);
        }

        // With no OAuth client available from the client source, no challenge can be issued, so
        // the answer is 409 oauth-app-missing.
        if (await ContentfulOAuthClients.Source(context.RequestServices).GetAsync(context.RequestAborted)
                .ConfigureAwait(false) is null)
        {
            return Refuse(409, "oauth-app-missing", "Configure the Contentful OAuth app first.");
        }

        try
        {
            var target = await settings.ResolveAsync(mountKey, context.RequestAborted).ConfigureAwait(false);
            // Linking needs a mount that already has a binding. Connecting has no such
            // requirement, because connecting is what creates the binding.
            if (link && ContentfulMountTargets.Binding(target) is null)
            {
                return Refuse(409, "mount-not-linkable",
                    $"Contentful mount '{target.Summary.MountKey}' is not connected.");
            }

            if (!link)
            {
                // Connect re-checks that the mount is settings-managed at the revision just read.
                // If the mount changed in between, MountRevisionConflictException becomes 409
                // mount-changed with the current revision.
                target = await settings.RequireSettingsManagedAsync(
                        mountKey, target.Summary.MountRevision, context.RequestAborted)
                    .ConfigureAwait(false);
            }

            // The purpose recorded on the attempt here ("connect" or "link") is what
            // RequireMountAttemptAsync and the preview later match against.
            return await ContentfulIntegrationAuthorization
                .ChallengeAsync(context, attempts, subjectId, link ? "link" : "connect", target)
                .ConfigureAwait(false);
        }
        catch (ArgumentException refused)
        {
            return Refuse(400, "invalid-request", refused.Message);
        }
        catch (MountRevisionConflictException changed)
        {
            return Refuse(409, "mount-changed", changed.Message,
                ("currentMountRevision", changed.CurrentMountRevision));
        }
        catch (InvalidOperationException unavailable) when (link)
        {
            // The when filter routes link failures to the link-specific "unavailable" answer, so
            // the unfiltered catch below handles only connect.
            return linkAnswers.Unavailable(mountKey, unavailable);
        }
        catch (InvalidOperationException refused)
        {
            return Refuse(409, "refused", refused.Message);
        }

        // Captures link and linkAnswers, so that every refusal in this method speaks the same
        // vocabulary as the attempt's purpose.
        IResult Refuse(
            int status, string code, string message, params (string Name, object Value)[] extra) =>
            link
                ? linkAnswers.Refused(status, code, message, extra)
                : MountSettingsAnswers.Refused(
                    ContentfulIntegrationEndpoints.CmsName, status, code, message, extra);
    }

    /// <summary>
    /// Lists the spaces visible to a finished connect attempt. A missing administrator role and a
    /// missing subject both give 403 here, unlike the 401 in BeginMountAuthorizationAsync.
    /// </summary>
    private static async Task<IResult> GetMountSpacesAsync(
        HttpContext context, string mountKey, Guid id)
    {
        if (!IsAdministrator(context.User) || !TrySubject(context.User, out var subjectId))
        {
            return Results.Forbid();
        }

        try
        {
            mountKey = MountRouteKey.Decode(mountKey);
        }
        catch (ArgumentException refused)
        {
            return Invalid(refused.Message);
        }

        var attempt = await RequireMountAttemptAsync(
                context, mountKey, id, subjectId, "connect")
            .ConfigureAwait(false);
        // A null attempt covers missing stores, an unresolvable mount key and no matching
        // completed attempt; all of these are answered with the same 404.
        if (attempt is null) return AttemptNotFound();

        // The attempt's OAuth token authenticates the management API call, so only spaces that
        // token can see are returned.
        using var client = OrganizationClient(context);
        var spaces = await client.ListSpacesAsync(attempt.Token, context.RequestAborted)
            .ConfigureAwait(false);
        return Results.Ok(new { spaces });
    }

    private static async Task<IResult> GetMountEnvironmentsAsync(
        HttpContext context, string mountKey, Guid id, string spaceId)
    {
        if (!IsAdministrator(context.User) || !TrySubject(context.User, out var subjectId))
        {
            return Results.Forbid();
        }

        try
        {
            mountKey = MountRouteKey.Decode(mountKey);
        }
        catch (ArgumentException refused)
        {
            return Invalid(refused.Message);
        }

        var attempt = await RequireMountAttemptAsync(
                context, mountKey, id, subjectId, "connect")
            .ConfigureAwait(false);
        if (attempt is null) return AttemptNotFound();

        using var client = OrganizationClient(context);
        // spaceId is taken from the route as it arrives and passed straight to the environments
        // call.
        var environments = await client.ListEnvironmentsAsync(attempt.Token, spaceId, context.RequestAborted)
            .ConfigureAwait(false);
        return Results.Ok(new { environments });
    }

    /// <summary>
    /// Reads a space's content model and detects a default model mapping and a
    /// content tree from it. Nothing is persisted.
    /// </summary>
    private static async Task<IResult> PreviewMountMappingAsync(
        HttpContext context, string mountKey, ContentfulMappingPreviewRequest request)
    {
        // The administrator check runs before the key is decoded or the body is inspected.
        if (RefuseAdminMutation(context) is { } refused) return refused;
        try
        {
            mountKey = MountRouteKey.Decode(mountKey);
        }
        catch (ArgumentException refusedKey)
        {
            return Invalid(refusedKey.Message);
        }

        if (!TrySubject(context.User, out var subjectId)) return Results.Unauthorized();
        if (string.IsNullOrWhiteSpace(request.SpaceId) || string.IsNullOrWhiteSpace(request.Environment))
        {
            return Invalid("A space and an environment are required.");
        }

        ContentfulContentMapping? requested;
        try
        {
            // A null result means no explicit mapping was sent, which later switches on automatic
            // detection.
            requested = ContentfulContentMapping.Normalize(request.Mapping);
        }
        catch (ArgumentException mapping)
        {
            return Invalid(mapping.Message);
        }

        var configuration = context.RequestServices.GetRequiredService<IConfiguration>();
        // Deployment defaults are read from configuration; the preview works on a deep copy of
        // them.
        var defaults = ContentfulMountProvider.DeploymentDefaults(configuration);
        string baseUrl;
        string token;
        // Source is trimmed and lower-cased before comparison, so " OAuth " is accepted as
        // "oauth".
        if (request.Source.Trim().ToLowerInvariant() == "oauth")
        {
            if (!Guid.TryParse(request.AttemptId, out var attemptId))
            {
                return Invalid("A valid OAuth attempt id is required.");
            }

            // AttemptMountKey lets a preview use an attempt made under another mount key. The
            // expected revision is enforced only when the keys match; otherwise 0 is passed. For
            // example, mountKey "blog" with an empty AttemptMountKey passes ExpectedMountRevision,
            // while AttemptMountKey "new" passes 0.
            var pending = string.IsNullOrEmpty(request.AttemptMountKey)
                ? mountKey
                : request.AttemptMountKey;
            var attempt = await context.RequestServices.GetRequiredKeyedService<OAuthAttemptStore>(
                    "contentful")
                .GetCompletedAsync(
                    attemptId,
                    subjectId,
                    "connect",
                    pending,
                    pending == mountKey ? request.ExpectedMountRevision : 0,
                    context.RequestAborted).ConfigureAwait(false);
            // A missing attempt and an attempt without a token are both answered with the same 404
            // as the other attempt reads.
            if (attempt?.Token is null) return AttemptNotFound();

            token = attempt.Token;
            // An OAuth token is used against the management API. A manual Preview token is used
            // against the preview API base URL from the deployment defaults.
            baseUrl = context.RequestServices
                .GetRequiredService<IOptions<ContentfulSignInOptions>>().Value.ManagementApiBaseUrl;
        }
        else if (request.Source.Trim().ToLowerInvariant() == "manual")
        {
            if (string.IsNullOrWhiteSpace(request.PreviewToken))
            {
                return Invalid("A Preview token is required for manual setup.");
            }

            token = request.PreviewToken;
            baseUrl = defaults.PreviewApiBaseUrl;
        }
        else
        {
            return Invalid("Source must be oauth or manual.");
        }

        // A per-request client built on the shared mount handler with a 30-second timeout; it is
        // disposed when the method returns.
        using var http = new HttpClient(MountHttpHandlers.Default())
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        var reader = new ContentfulModelReader(http, baseUrl, token, request.SpaceId.Trim(),
            request.Environment.Trim());
        try
        {
            string? spaceName = null;
            try
            {
                // Only HttpRequestException is swallowed here. spaceName then stays null and is
                // passed on as null to detection and to the response.
                spaceName = await reader.SpaceNameAsync(context.RequestAborted).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                // The name is cosmetic; the mapping below still comes from the model.
            }

            var types = await reader.ContentTypesAsync(context.RequestAborted).ConfigureAwait(false);
            // Caches entry counts by content type id, with ordinal keys, so that repeated requests
            // from the detector cost one API call per type. It is filled only when detection runs;
            // with an explicit mapping, the summaries get null counts.
            var counts = new Dictionary<string, int?>(StringComparer.Ordinal);
            // An administrator's explicit mapping skips detection and its count sweep.
            var detected = requested is null
                ? await ContentfulMappingDetector
                    .DetectAsync(types, async type =>
                        counts.TryGetValue(type, out var known)
                            ? known
                            : counts[type] = await reader.EntryCountAsync(type, context.RequestAborted)
                                .ConfigureAwait(false), spaceName)
                    .ConfigureAwait(false)
                : null;
            // Precedence is the explicit mapping, then the detected one, then an empty mapping.
            var mapping = requested ?? detected ?? new ContentfulContentMapping();
            // ApplyTo writes into a copy, so the defaults object that was read stays unchanged.
            var options = defaults.DeepClone();
            mapping.ApplyTo(options);

            // Types carrying the slug field or listed as home types feed the preview tree.
            var pulled = types
                .Where(type => type.Fields.Any(field => field.Id == options.SlugField) ||
                               options.HomeTypes.Contains(type.Sys.Id, StringComparer.Ordinal))
                .Select(type => type.Sys.Id)
                .ToArray();
            // The truncated flag from the reader is passed into the preview unchanged, so the
            // client can tell that the tree is partial.
            var (entries, truncated) = await reader.EntriesAsync(pulled, context.RequestAborted)
                .ConfigureAwait(false);

            // detected is null whenever an explicit mapping was given, while mapping is always the
            // effective one that built the tree.
            return Results.Ok(new ContentfulMappingPreview(
                detected,
                mapping,
                spaceName,
                types
                    .Select(type => ContentfulMappingDetector.Summary(type, counts.GetValueOrDefault(type.Sys.Id)))
                    .ToArray(),
                ContentfulMappingDetector.Tree(types, entries, options),
                truncated));
        }
        catch (HttpRequestException modelFailure)
        {
            // A failure to read content types or entries (an HttpRequestException outside the
            // space-name call) becomes 502 content-model-unreadable.
            return MountSettingsAnswers.Refusal(
                "The content model could not be read",
                StatusCodes.Status502BadGateway,
                "content-model-unreadable",
                modelFailure.Message);
        }
    }

    /// <summary>
    /// Uses the mount-settings vocabulary with 400 invalid-request for every validation failure in
    /// the space, environment and preview handlers.
    /// </summary>
    private static IResult Invalid(string message) => MountSettingsAnswers.Refused(
        ContentfulIntegrationEndpoints.CmsName, StatusCodes.Status400BadRequest, "invalid-request", message);

    /// <summary>
    /// One 404 stands for every reason an attempt cannot be used, so callers cannot tell those
    /// reasons apart.
    /// </summary>
    private static IResult AttemptNotFound() => MountSettingsAnswers.Refused(
        ContentfulIntegrationEndpoints.CmsName, StatusCodes.Status404NotFound, "authorization-not-found",
        "The Contentful authorization is gone, belongs to someone else or is not finished. Authorize again.");

    /// <summary>
    /// A completed attempt owned by the session that authorized it, whose mount
    /// key and mount revision still match the named Contentful mount — or null.
    /// </summary>
    private static async Task<OAuthAttemptRecord?> RequireMountAttemptAsync(
        HttpContext context,
        string mountKey,
        Guid id,
        Guid subjectId,
        string purpose)
    {
        // Returns null, rather than throwing, when storage is missing or the key does not resolve.
        // The revision passed to the store is the mount's current one, so an attempt bound to an
        // earlier revision no longer matches.
        var settings = MountSettings<ContentfulMountSettings>.Of(context.RequestServices);
        var store = ContentfulStorage.Attempts(context.RequestServices);
        if (settings is null || store is null) return null;

        MountSettingsTarget<ContentfulMountSettings> target;
        try
        {
            target = await settings.ResolveAsync(mountKey, context.RequestAborted).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            return null;
        }

        return await store.GetCompletedAsync(
                id, subjectId, purpose, mountKey, target.Summary.MountRevision, context.RequestAborted)
            .ConfigureAwait(false);
    }
}

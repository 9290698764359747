using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Contentful.Server.SignIn;

/// <summary>
/// Contentful's <see cref="ICmsSignInFlow"/>: identifies the signing-in person and picks the connected
/// space(s) their token can read. A lead sign-in reaches only for the one space its lead mount is
/// bound to.
/// </summary>
internal sealed class ContentfulSignInFlow(
    HttpClient backchannel,
    ContentfulSignInOptions options,
    IConfiguration configuration,
    string accessToken,
    ILogger logger,
    IActiveContentfulScopeResolver? scopeResolver)
    : ICmsSignInFlow
{
    /// <summary>Three-way answer of a space probe.</summary>
    private enum SpaceAccess
    {
        Readable,
        Refused,
        Unknown,
    }

    /// <summary>
    /// Set only by a successful IdentifyAsync; until then every administrator question answers
    /// NotDetermined.
    /// </summary>
    private string? _userId;

    /// <summary>Scope name (<c>spaceId/environment</c>) back to its space, for the privilege question.</summary>
    private readonly Dictionary<string, string> _spaceOfScope = new(StringComparer.Ordinal);

    /// <summary>
    /// Probe results per space, shared by the lead path and the link path so each space is probed
    /// at most once per sign-in.
    /// </summary>
    private readonly Dictionary<string, SpaceAccess> _accessOfSpace = new(StringComparer.Ordinal);
    /// <summary>
    /// Role answers are cached per space, not per scope, so two environments of one space share a
    /// single membership read.
    /// </summary>
    private readonly Dictionary<string, CmsAdministratorRole> _roleOfSpace = new(StringComparer.Ordinal);

    /// <summary>The connected scope set of this sign-in; null until it was asked for.</summary>
    private IReadOnlySet<string>? _connected;

    /// <summary>Scope name back to its space for every resolved target.</summary>
    private Dictionary<string, string> _spaceOfTarget = new(StringComparer.Ordinal);

    public string Provider => "contentful";

    /// <inheritdoc cref="ICmsSignInScheme.CmsName"/>
    public string CmsName => "Contentful";

    /// <inheritdoc cref="ICmsSignInScheme.AuthenticationScheme"/>
    public string AuthenticationScheme => ContentfulSignInScheme.SchemeName;

    /// <summary>
    /// A Contentful login does not need the vault (<c>ICmsSignInFlow.LoginNeedsVault</c>).
    /// </summary>
    public bool LoginNeedsVault => false;

    /// <summary>
    /// Asks Contentful who this token belongs to: <c>GET /users/me</c> with the OAuth token, answering
    /// the stable <c>sys.id</c>, the suggested user and display names, the account email and the token
    /// as the account's secret.
    /// </summary>
    public async Task<CmsSignInAccount?> IdentifyAsync(CancellationToken cancellationToken)
    {
        ContentfulUserInfo? info;
        try
        {
            using var request = BearerRequest(Url("users/me"));
            using var response = await backchannel.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Any status other than 200, including other 2xx codes, refuses identification.
            if (response.StatusCode is not HttpStatusCode.OK)
            {
                logger.LogWarning(
                    "Contentful /users/me refused the OAuth token with status {StatusCode}.",
                    (int)response.StatusCode);
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            info = ContentfulLoginPipeline.ParseUserInfo(document.RootElement);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException)
        {
            logger.LogError(exception, "Contentful user information could not be retrieved.");
            return null;
        }

        // A null parse result means the body had no stable sys.id to key the identity on.
        if (info is null)
        {
            logger.LogWarning("Contentful /users/me returned no stable sys.id.");
            return null;
        }

        var profile = ContentfulLoginPipeline.BuildProfile(info);
        // Recorded after the profile is built, so a throw there leaves the flow unidentified.
        _userId = info.Id;
        return new CmsSignInAccount(
            identity: new CmsSignInIdentity("contentful", info.Id, profile.SuggestedUserName, profile.DisplayName, info.Email),
            cmsUserId: info.Id,
            cmsUserEmail: info.Email,
            secret: accessToken);
    }

    /// <summary>
    /// Picks the space(s) the token reaches: the resolved targets the signing-in person can read, or,
    /// for a lead sign-in, the lead mount's one space. No resolved target or no readable one refuses
    /// the attempt.
    /// </summary>
    public async Task<CmsSignInScopes> VaultScopesAsync(
        CmsSignInPurpose purpose, string? leadMount, CancellationToken cancellationToken)
    {
        // Without a resolver the configuration-only targets stand in.
        var targets = scopeResolver is null
            ? ContentfulLoginPipeline.ResolveVaultTargets(options, configuration)
            : await scopeResolver.ResolveAsync(cancellationToken).ConfigureAwait(false);
        // Targets with a blank SpaceId are left out of this map, so they can never answer a role
        // question.
        _spaceOfTarget = SpaceOfScopes(targets);

        // Without a resolver the connection set is the resolved targets' scopes.
        IReadOnlySet<string>? connected = scopeResolver is null
            ? new HashSet<string>(_spaceOfTarget.Keys, StringComparer.Ordinal)
            : await scopeResolver.ConnectedScopesAsync(cancellationToken).ConfigureAwait(false);
        // Stored before the lead branch so AdministratorRoleAsync can tell a disconnected scope
        // from an unknown one on both paths.
        _connected = connected;

        if (purpose is CmsSignInPurpose.Login)
        {
            return await LeadScopeAsync(leadMount, cancellationToken).ConfigureAwait(false);
        }

        // Checked after the lead branch, so a lead sign-in does not depend on the resolved target
        // list.
        if (targets.Count is 0)
        {
            logger.LogWarning("Contentful link callback found no connected space to link.");
            return CmsSignInScopes.Refused();
        }

        var accessible = await AccessibleTargetsAsync(targets, cancellationToken).ConfigureAwait(false);
        return accessible.Count is 0
            ? CmsSignInScopes.Refused()
            : CmsSignInScopes.Of(Scopes(accessible));
    }

    /// <summary>
    /// The lead sign-in's single space: the lead mount's binding, verified per request. A binding
    /// under no connected space, a refused membership check or an inconclusive probe each refuse
    /// the attempt; only a refused membership carries the not-member code.
    /// </summary>
    private async Task<CmsSignInScopes> LeadScopeAsync(string? leadMount, CancellationToken cancellationToken)
    {
        // Without a mount name or a resolver no binding can be found, and the attempt is refused
        // below.
        var lead = leadMount is null || scopeResolver is null
            ? null
            : await scopeResolver.TargetOfMountAsync(leadMount, cancellationToken).ConfigureAwait(false);
        if (lead is null)
        {
            logger.LogError(
                "The lead sign-in mount {Mount} is bound to no connected Contentful space; nobody was signed in.",
                leadMount);
            return CmsSignInScopes.Refused();
        }

        var scope = ContentfulLinkScope.Of(lead.SpaceId, lead.Environment);
        // Added so a later role question for the lead scope can find its space even when the lead
        // mount is not among the resolved targets.
        _spaceOfTarget[scope] = lead.SpaceId;
        if (!_accessOfSpace.TryGetValue(lead.SpaceId, out var access))
        {
            _accessOfSpace[lead.SpaceId] = access = await ProbeSpaceAsync(lead.SpaceId, cancellationToken).ConfigureAwait(false);
        }

        switch (access)
        {
            case SpaceAccess.Readable:
                return CmsSignInScopes.Of(Scopes([lead]));
            case SpaceAccess.Refused:
                logger.LogWarning(
                    "The Contentful account is no member of the lead sign-in mount {Mount}'s space; nobody was signed in.",
                    leadMount);
                // Only a 403/404 membership answer carries the not-member code; an Unknown probe
                // refuses without a code.
                return CmsSignInScopes.Refused(code: ContentfulSignInScheme.NotMemberCode);
            default:
                logger.LogWarning(
                    "The Contentful membership of the lead sign-in mount {Mount}'s space could not be verified; nobody was signed in.",
                    leadMount);
                return CmsSignInScopes.Refused();
        }
    }

    /// <inheritdoc cref="ICmsSignInFlow.VaultAsync"/>
    public Task VaultAsync(
        ILinkedCmsTokenVault vault,
        Guid subjectId,
        string scope,
        CmsSignInAccount account,
        LinkedAccountOrigin origin,
        CancellationToken cancellationToken)
        => vault.LinkAsync(
            subjectId: subjectId,
            provider: Provider,
            scope: scope,
            token: account.Secret,
            cmsUserId: account.CmsUserId,
            cmsUserEmail: account.CmsUserEmail,
            origin: origin,
            cancellationToken: cancellationToken);

    /// <summary>
    /// Whether the signing-in person holds the space Admin role in the asked scope's space. Without
    /// an identified person or a known space the answer is not determined; a scope that is no longer
    /// connected, or whose space refused the person, is missing.
    /// </summary>
    public async Task<CmsAdministratorRole> AdministratorRoleAsync(string scope, CancellationToken cancellationToken)
    {
        if (_userId is null)
        {
            return CmsAdministratorRole.Unknown;
        }

        // Scopes handed out by Scopes() resolve directly; everything else is checked against the
        // connected set first.
        if (!_spaceOfScope.TryGetValue(scope, out var spaceId))
        {
            if (_connected is null)
            {
                return CmsAdministratorRole.Unknown;
            }

            if (!_connected.Contains(scope))
            {
                logger.LogInformation(
                    "A Contentful administrator grant names a space that is no longer connected; it is not held any more.");
                return CmsAdministratorRole.NotHeld;
            }

            if (!_spaceOfTarget.TryGetValue(scope, out spaceId))
            {
                return CmsAdministratorRole.Unknown;
            }

            // A space already refused by a probe answers Missing without another membership read.
            if (_accessOfSpace.TryGetValue(spaceId, out var knownAccess) && knownAccess is SpaceAccess.Refused)
            {
                return CmsAdministratorRole.NotHeld;
            }
        }

        if (_roleOfSpace.TryGetValue(spaceId, out var cached))
        {
            return cached;
        }

        // NotDetermined answers are cached too, so a failed read is not retried within this
        // sign-in.
        return _roleOfSpace[spaceId] = await ReadSpaceAdministratorAsync(spaceId, _userId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the person's space membership with their own token. A 403/404 answers Missing; any other
    /// non-OK status or a network/parse failure answers NotDetermined; otherwise the membership
    /// document decides (<see cref="CmsAdministratorRole"/>).
    /// </summary>
    private async Task<CmsAdministratorRole> ReadSpaceAdministratorAsync(string spaceId, string userId, CancellationToken cancellationToken)
    {
        try
        {
            using var request = BearerRequest(Url(ContentfulSpaceAdministrator.MemberPath(spaceId, userId)));
            using var response = await backchannel.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // 403 and 404 are read as the person not being a member, which answers Missing rather
            // than NotDetermined.
            if (AccessOf(response.StatusCode) is SpaceAccess.Refused)
            {
                logger.LogInformation(
                    "Contentful refused the signing-in person the space's members (status {StatusCode}); the space Admin role is not held.",
                    (int)response.StatusCode);
                return CmsAdministratorRole.NotHeld;
            }

            if (response.StatusCode is not HttpStatusCode.OK)
            {
                logger.LogWarning(
                    "Contentful did not answer the space Admin role of the signing-in person (status {StatusCode}); nothing changes.",
                    (int)response.StatusCode);
                return CmsAdministratorRole.Unknown;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // Only logged; the role is still taken from the entry matching userId.
            if (ContentfulSpaceAdministrator.ListedOthers(document.RootElement))
            {
                logger.LogWarning(
                    "Contentful listed other members than the signing-in person; the space Admin role stays unknown.");
            }

            return ContentfulSpaceAdministrator.RoleOf(document.RootElement, userId);
        }
        catch (Exception exception)
            when ((exception is HttpRequestException or JsonException or TaskCanceledException)
                  && !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(
                exception, "The space Admin role of the signing-in Contentful person could not be read; nothing changes.");
            return CmsAdministratorRole.Unknown;
        }
    }

    /// <summary>The 403/404 fold, shared by the membership probe and the privilege read.</summary>
    private static SpaceAccess AccessOf(HttpStatusCode status) => status switch
    {
        HttpStatusCode.OK => SpaceAccess.Readable,
        HttpStatusCode.Forbidden or HttpStatusCode.NotFound => SpaceAccess.Refused,
        _ => SpaceAccess.Unknown,
    };

    private IReadOnlyList<string> Scopes(IEnumerable<ContentfulVaultTarget> targets)
    {
        var scopes = new List<string>();
        foreach (var target in targets)
        {
            var scope = ContentfulLinkScope.Of(target.SpaceId, target.Environment);
            // Records each handed-out scope, which AdministratorRoleAsync trusts without
            // rechecking the connected set.
            _spaceOfScope[scope] = target.SpaceId;
            scopes.Add(scope);
        }

        return scopes;
    }

    private static Dictionary<string, string> SpaceOfScopes(IEnumerable<ContentfulVaultTarget> targets)
    {
        var spaces = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var target in targets)
        {
            // Blank space ids are skipped because they would produce a scope without a space.
            if (!string.IsNullOrWhiteSpace(target.SpaceId))
            {
                spaces[ContentfulLinkScope.Of(target.SpaceId, target.Environment)] = target.SpaceId;
            }
        }

        return spaces;
    }

    /// <summary>
    /// Whether each resolved space is readable with the signing-in account's own token (one probe per
    /// distinct space per sign-in). Only spaces answered as readable are kept.
    /// </summary>
    private async Task<IReadOnlyList<ContentfulVaultTarget>> AccessibleTargetsAsync(
        IReadOnlyList<ContentfulVaultTarget> targets, CancellationToken cancellationToken)
    {
        List<ContentfulVaultTarget> accessible = new(targets.Count);
        foreach (var target in targets)
        {
            // Targets without a space id are dropped without a probe.
            if (string.IsNullOrWhiteSpace(target.SpaceId))
            {
                continue;
            }

            if (!_accessOfSpace.TryGetValue(target.SpaceId, out var access))
            {
                _accessOfSpace[target.SpaceId] = access = await ProbeSpaceAsync(target.SpaceId, cancellationToken)
                    .ConfigureAwait(false);
            }

            if (access is SpaceAccess.Readable)
            {
                accessible.Add(target);
            }
        }

        if (accessible.Count is 0)
        {
            logger.LogWarning(
                "The Contentful account can read none of the {Count} connected space(s).", _accessOfSpace.Count);
        }

        return accessible;
    }

    private async Task<SpaceAccess> ProbeSpaceAsync(string spaceId, CancellationToken cancellationToken)
    {
        try
        {
            // The space id is escaped so it stays a single path segment.
            using var request = BearerRequest(Url("spaces/" + Uri.EscapeDataString(spaceId)));
            using var response = await backchannel.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is not HttpStatusCode.OK)
            {
                logger.LogWarning(
                    "Contentful space membership probe returned status {StatusCode}.", (int)response.StatusCode);
            }

            return AccessOf(response.StatusCode);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            logger.LogError(exception, "Contentful space membership could not be verified.");
            return SpaceAccess.Unknown;
        }
    }

    private string Url(string relativePath) => options.ManagementApiBaseUrl.TrimEnd('/') + "/" + relativePath.TrimStart('/');

    private HttpRequestMessage BearerRequest(string url) => new(HttpMethod.Get, url)
    {
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) },
    };
}

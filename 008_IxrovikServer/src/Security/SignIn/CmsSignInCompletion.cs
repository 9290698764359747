using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixrovik.Server.Security.SignIn.Connectors;

namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// The <b>one</b> completion of every CMS sign-in — an endpoint callback, a completed identity challenge, or a
/// direct adapter's code — so the decisions below exist once and cannot be transcribed differently per CMS:
/// <list type="bullet">
///   <item><description><b>Link.</b> The valid binding contributes the linking subject; a valid flow vaults every decoded token set;
///   a core link conflict retains its neutral owner-conflict code.</description></item>
///   <item><description><b>Person resolution.</b> An active link to a person holding an <i>enabled</i> Ixrovik account <b>signs in</b>,
///   whatever the declared lead mount — a link outranks the mount.</description></item>
///   <item><description><b>Accounts are never created for a linked identity.</b> The resolver provisions only in the
///   unlinked case, and only with the lead allowed.</description></item>
///   <item><description><b>No lead.</b> Only an unlinked confirmed identity creates or joins an account, and only down that
///   declared lead's mount.</description></item>
///   <item><description><b>Linked identities.</b> An active link to a Ixrovik account not enabled for sign-in is neutrally refused.</description></item>
///   <item><description><b>Ambiguity and tombstones.</b> Two active links are a refusal; an ended link, an ended account or an
///   unknown type remain unknown.</description></item>
/// </list>
/// <para>
/// The linking subject is the protected callback's subject and the person to sign in is this completion's local
/// result, never browser state. Nothing here links or unlinks an authoritative remote target.
/// </para>
/// </summary>
public sealed class CmsSignInCompletion
{
    private readonly IExternalUserProvisioner _provisioner;
    private readonly ICmsLinkedPeople _linkedPeople;
    private readonly ILinkedCmsTokenVault _vault;
    private readonly ISignInRecorder _signIns;
    private readonly ICmsAdministratorGrants _administrators;
    private readonly LeadSignInOptions _lead;
    private readonly ILogger _logger;

    internal CmsSignInCompletion(
        IExternalUserProvisioner provisioner, ICmsLinkedPeople linkedPeople, ILinkedCmsTokenVault vault,
        ISignInRecorder signIns, ILogger logger, ICmsAdministratorGrants administrators = null, LeadSignInOptions lead = null)
    {
        // Only the provisioner is required; the other collaborators may be null and each one's
        // absence is handled where it is used.
        _provisioner = provisioner ?? throw new ArgumentNullException(nameof(provisioner));
        _linkedPeople = linkedPeople;
        _vault = vault;
        _signIns = signIns;
        _administrators = administrators;
        // A missing options object falls back to the defaults, so the mount check at the start of
        // the login still runs against a MountKey, which may itself be null.
        _lead = lead ?? new LeadSignInOptions();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The completion one adapter resolves from a request context — the composition that would otherwise be
    /// transcribed into every WordPress, Drupal and Backdrop callback. <paramref name="logger"/> is the calling
    /// adapter's own, so a CMS's failures stay attributable to its category.
    /// </summary>
    public static CmsSignInCompletion Of(IServiceProvider services, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Only the provisioner is resolved as required. Every other service is optional, and a
        // missing options monitor passes null, which the constructor turns into default lead
        // options.
        return new CmsSignInCompletion(
            services.GetRequiredService<IExternalUserProvisioner>(),
            services.GetService<ICmsLinkedPeople>(),
            services.GetService<ILinkedCmsTokenVault>(),
            services.GetService<ISignInRecorder>(),
            logger,
            services.GetService<ICmsAdministratorGrants>(),
            services.GetService<IOptionsMonitor<LeadSignInOptions>>()?.CurrentValue);
    }

    /// <summary>
    /// Every endpoint callback's completion. A link callback must carry the protected link binding: the absent flow
    /// and the insufficient flow are the same locally refused result.
    /// </summary>
    public Task<CmsSignInOutcome> CompleteAsync(
        ICmsSignInFlow flow, AuthenticationProperties properties, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(properties);
        // Link mode is chosen from the protected properties alone. If the binding carries no valid
        // subject, LinkSubjectOf gives no value and LinkAsync refuses, so a link request never
        // falls back to a login.
        return CompleteAsync(flow,
            CmsSignInLink.IsLinkMode(properties)
                ? CmsSignInRequest.Link(CmsSignInLink.LinkSubjectOf(properties))
                : CmsSignInRequest.Login(CmsSignInLead.MountOf(properties)),
            cancellationToken);
    }

    public async Task<CmsSignInOutcome> CompleteAsync(ICmsSignInFlow flow, CmsSignInRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(request);
        // The CMS user is identified before the purpose is considered, so an unidentifiable
        // account is refused the same way for a link and for a login.
        var account = await flow.IdentifyAsync(cancellationToken).ConfigureAwait(false);
        if (account == null) return CmsSignInOutcome.Refused(flow.Provider);

        return request.Purpose == CmsSignInPurpose.Link
            ? await LinkAsync(flow, request.LinkSubject, account, cancellationToken).ConfigureAwait(false)
            : await LoginAsync(flow, account, request.LeadMount, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CmsSignInOutcome> LinkAsync(
        ICmsSignInFlow flow, Guid? linkSubject, CmsSignInAccount account, CancellationToken cancellationToken)
    {
        // The subject to link comes only from the protected callback state. Without it nothing is
        // linked, so a callback can never attach tokens to an account it did not start from.
        if (!linkSubject.HasValue)
        {
            _logger.LogWarning("A {Cms} link callback had no valid protected subject binding.", flow.CmsName);
            return CmsSignInOutcome.Refused(flow.Provider);
        }
        var subjectId = linkSubject.Value;

        var evidence = await flow.VaultScopesAsync(CmsSignInPurpose.Link, null, cancellationToken).ConfigureAwait(false);
        // A refused evidence result is treated the same as an empty one. Either way nothing is
        // vaulted, and the refusal code is kept when there is one.
        var scopes = evidence.IsRefused ? null : evidence.Scopes;
        if (scopes is not { Count: > 0 })
        {
            _logger.LogWarning("A {Cms} link callback found nothing the account can be linked to.", flow.CmsName);
            return CmsSignInOutcome.Refused(evidence.RefusalCode ?? flow.Provider);
        }

        // The vault check comes after the scope check, so a callback with nothing to link reports
        // that before it reports a missing database.
        if (_vault == null)
        {
            _logger.LogError("A {Cms} link needs the linked-account vault (the Ixrovik database); nothing was linked.", flow.CmsName);
            return CmsSignInOutcome.Refused(flow.Provider);
        }
        try
        {
            // Scopes are vaulted one after another, and the first failure stops the loop. Scopes
            // stored before that failure stay stored, while the caller gets a refusal.
            foreach (var scope in scopes)
                await flow.VaultAsync(_vault, subjectId, scope, account, LinkedAccountOrigin.AccountLink, cancellationToken).ConfigureAwait(false);
            return CmsSignInOutcome.LinkDone;
        }
        catch (CmsUserLinkedException)
        {
            // A conflict with another person's link keeps its own neutral code, so the page can
            // say the CMS user is already linked elsewhere instead of showing a generic failure.
            return CmsSignInOutcome.Refused(CmsSignInFailures.UserLinkedCode(flow.Provider));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The {Cms} sign-in could not be vaulted for the linking subject {SubjectId}.", flow.CmsName, subjectId);
            return CmsSignInOutcome.Refused(flow.Provider);
        }
    }

    private async Task<CmsSignInOutcome> LoginAsync(
        ICmsSignInFlow flow, CmsSignInAccount account, string leadMount, CancellationToken cancellationToken)
    {
        // Only a login carrying exactly the declared lead mount key may continue, compared
        // ordinally. If no mount is configured, MountKey is null and every login is refused here.
        if (leadMount == null || !string.Equals(leadMount, _lead.MountKey, StringComparison.Ordinal))
        {
            _logger.LogWarning(
                "A {Cms} login that did not come through the lead sign-in mount ({LeadMount}) was refused.",
                flow.CmsName, _lead.MountKey ?? "none configured");
            return CmsSignInOutcome.Refused(flow.Provider);
        }
        var evidence = await flow.VaultScopesAsync(CmsSignInPurpose.Login, leadMount, cancellationToken).ConfigureAwait(false);
        if (evidence.IsRefused) return CmsSignInOutcome.Refused(evidence.RefusalCode ?? flow.Provider);

        var scopes = evidence.Scopes;
        // Some flows can sign in without storing tokens. Only flows that report LoginNeedsVault
        // are refused when no vault exists.
        if (_vault == null && flow.LoginNeedsVault)
        {
            _logger.LogError("A {Cms} login needs the linked-account vault (the Ixrovik database); nobody was signed in.", flow.CmsName);
            return CmsSignInOutcome.Refused(flow.Provider);
        }

        CmsSignInPerson resolution;
        try
        {
            // Without a linked-people service every account counts as unlinked. The lookup uses
            // only the first scope, and a null scope when there are none.
            var holders = _linkedPeople == null
                ? Array.Empty<CmsLinkHolder>()
                : await _linkedPeople.LinkedPeopleAsync(flow.Provider, scopes.Count > 0 ? scopes[0] : null, account.CmsUserId, cancellationToken)
                    .ConfigureAwait(false);
            resolution = await CmsSignInPeople.ResolveAsync(
                _provisioner, holders, account.Identity, _lead.CreateAccounts, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The {Cms} account {CmsUserId} could not be mapped to a Ixrovik account.",
                flow.CmsName, account.CmsUserId);
            return CmsSignInOutcome.Refused(flow.Provider);
        }

        // The outcomes are checked in order: ambiguity, then a holder without an account, then the
        // creation rule, then enabled. An earlier outcome hides a later one, so two links are
        // refused even if one of the accounts is disabled.
        if (resolution.IsAmbiguous)
        {
            _logger.LogWarning("The {Cms} account {CmsUserId} is linked to {Count} Ixrovik people; the login is refused (U52).",
                flow.CmsName, account.CmsUserId, resolution.LinkedPeople);
            return CmsSignInOutcome.Refused(CmsSignInFailures.AmbiguousLinkCode(flow.Provider));
        }
        if (resolution.IsHeldByNoAccount)
        {
            _logger.LogWarning(
                "The {Cms} account {CmsUserId} is linked to a deleted Ixrovik account whose link is not ended yet; the login is refused.",
                flow.CmsName, account.CmsUserId);
            return CmsSignInOutcome.Refused(flow.Provider);
        }

        // With no resolved user and creation turned off, the refusal carries the not-linked code,
        // so the person is told how to link instead of getting a generic refusal.
        if (resolution.User == null && !_lead.CreateAccounts)
        {
            _logger.LogInformation("The {Cms} account {CmsUserId} is linked to no Ixrovik account and accounts are not created at sign-in.",
                flow.CmsName, account.CmsUserId);
            return CmsSignInOutcome.Refused(CmsSignInFailures.NotLinkedCode(flow.Provider));
        }

        var user = resolution.User;
        // This check also covers a user that is null even though creation is allowed, for example
        // when the resolver declined. Linked but disabled accounts are refused here as well.
        if (user == null || user.IsDisabled)
        {
            _logger.LogWarning("The {Cms} account {CmsUserId} is not an enabled Ixrovik account.",
                flow.CmsName, account.CmsUserId);
            return CmsSignInOutcome.Refused(flow.Provider);
        }

        if (_vault != null)
        {
            foreach (var scope in scopes)
            {
                // Each scope is tried on its own. A link conflict refuses the whole login, while
                // any other vault failure only loses that one connection.
                try
                {
                    await flow.VaultAsync(_vault, user.SubjectId, scope, account, LinkedAccountOrigin.SignIn, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (CmsUserLinkedException)
                {
                    _logger.LogWarning(
                        "The {Cms} login of {SubjectId} was refused: its CMS user {CmsUserId} is linked to another Ixrovik person.",
                        flow.CmsName, user.SubjectId, account.CmsUserId);
                    return CmsSignInOutcome.Refused(CmsSignInFailures.UserLinkedCode(flow.Provider));
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogError(exception, "The {Cms} login of {SubjectId} succeeded, but it was not vaulted for {Scope}.",
                        flow.CmsName, user.SubjectId, scope);
                    // Signing in works without the vaulted secret — the person simply has one less connection.
                }
            }
        }

        // The administrator role is applied before the principal is built, so the session reflects
        // any promotion or removal made at this sign-in. A null result means the login is refused.
        var signedIn = await ApplyAdministratorRoleAsync(flow, user, scopes, cancellationToken).ConfigureAwait(false);
        if (signedIn == null) return CmsSignInOutcome.Refused(flow.Provider);

        // The recording step is given the subject of the updated record that the principal is
        // created from.
        await SignInRecording.RecordAsync(_signIns, signedIn.SubjectId, _logger).ConfigureAwait(false);
        return CmsSignInOutcome.SignedIn(RuntimePrincipalFactory.Create(signedIn, flow.AuthenticationScheme));
    }

    /// <summary>
    /// Applies each granted scope's CMS-held administrative role to <paramref name="user"/> (W9). The CMS already
    /// answered during the same callback — every adapter read the role while it resolved the login — so applying it
    /// is a write of data held in hand. A CMS that reports no role (<see cref="CmsAdministratorRole.Unknown"/>)
    /// changes nothing, an unreadable grant table refuses the login, and a user the operator already made an
    /// administrator conclusively is never demoted on a CMS report — the same conservative grant rule the federated
    /// sign-in applies. The returned record is the one the principal is built from.
    /// </summary>
    private async Task<RuntimeUserRecord> ApplyAdministratorRoleAsync(
        ICmsSignInFlow flow, RuntimeUserRecord user, System.Collections.Generic.IReadOnlyList<string> scopes, CancellationToken cancellationToken)
    {
        // Administrator grants are optional: without them the CMS's current role answer changes nothing.
        if (_administrators == null) return user;

        // Read the retained grants before consulting the CMS (W9), so an unreadable grant table — raised outside any
        // Data call — refuses the login instead of leaving it unchecked.
        IReadOnlyList<string> retainedScopes;
        try
        {
            retainedScopes = await _administrators.GrantedScopesAsync(user.SubjectId, flow.Provider, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The {Cms} administrator grants of {SubjectId} could not be read; the login is refused.",
                flow.CmsName, user.SubjectId);
            return null;
        }

        // Machine-held tokens are retained only for scopes this callback proved administratively; answer the CMS
        // for those retained scopes now and assert `Removed` where the proof is gone (W9).
        var administrativeScopes = scopes.Concat(retainedScopes)
            .Distinct(System.StringComparer.Ordinal).ToList();
        // The scopes proved in this callback are merged with the scopes already holding grants.
        // For example, {a} and {a, b} become {a, b}, so a grant still held for b is re-checked
        // even though b did not sign in this time.
        if (administrativeScopes.Count == 0) return user;

        var statements = new System.Collections.Generic.List<CmsAdministratorStatement>(administrativeScopes.Count);
        foreach (var scope in administrativeScopes)
        {
            CmsAdministratorRole role;
            try
            {
                role = await flow.AdministratorRoleAsync(scope, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // No role answer means this facet changes nothing — and crucially never an unchecked assertion.
                _logger.LogWarning(exception, "{Cms} did not say whether {SubjectId} holds its administrative role in {Scope}; nothing changes.",
                    flow.CmsName, user.SubjectId, scope);
                role = CmsAdministratorRole.Unknown;
            }
            statements.Add(new CmsAdministratorStatement(scope, role));
        }
        // If every answer is Unknown, nothing is written, so a CMS that cannot be reached never
        // causes a demotion.
        if (statements.All(statement => statement.Role == CmsAdministratorRole.Unknown)) return user;

        RuntimeUserRecord updated;
        try
        {
            updated = await _administrators.ApplyAsync(user.SubjectId, flow.Provider, statements, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The {Cms} administrative role of {SubjectId} could not be applied; the login is refused.",
                flow.CmsName, user.SubjectId);
            return null;
        }
        // A null result from ApplyAsync means the record is unchanged, so the original user is
        // kept and no role-change log is written.
        if (updated == null) return user;

        _logger.LogInformation("{SubjectId} {Change} through the {Cms} administrative role at sign-in.",
            updated.SubjectId, updated.IsAdministrator ? "became an administrator" : "is no administrator any more", flow.CmsName);
        return updated;
    }
}

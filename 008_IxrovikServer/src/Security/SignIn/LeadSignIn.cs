using Microsoft.Extensions.Options;
using Ixrovik.Server.ContentMounts;

namespace Ixrovik.Server.Security.SignIn;

/// <summary>The configuration the handler returns under the caller's permission, where mount content can be seen.</summary>
/// <param name="Mount">The configured mount, as written (trimmed); null when none is configured.</param>
/// <param name="Lead">The lead login, ready only when <see cref="CanLead"/> is true.</param>
/// <param name="CmsName">The owning CMS's display name; null when the mount matches no connected mount.</param>
/// <param name="CanLead">Whether the mount is configured and its CMS can sign people in through it right now.</param>
/// <param name="Reason">Why it cannot; null when it can.</param>
internal sealed record LeadSignInState(
    string? Mount,
    ILeadSignIn? Lead,
    string? CmsName,
    bool CanLead,
    string? Reason)
{
    /// <summary>
    /// Shared instance for "no mount configured"; CanLead false keeps Ready null.
    /// </summary>
    internal static LeadSignInState None { get; } = new(null, null, null, false, null);

    /// <summary>The lead the login endpoint should arm; null whenever the password login stays the only one offered.</summary>
    internal ILeadSignIn? Ready => CanLead
        ? Lead
        : null;
}

/// <summary>The past check's outcome, for the endpoint to log or describe without asking again.</summary>
/// <param name="Label">The configured label when given, otherwise one naming the CMS; never empty.</param>
internal sealed record LeadSignInOffer(string Provider, string Label);

/// <summary>
/// Decides whether people can log in with their CMS identity right now (epic #377 #385): resolves
/// the configured mount to the CMS that owns it, and asks that CMS whether the mount still serves
/// it. Only a ready <see cref="ILeadSignIn"/> is returned; every other outcome is logged with its
/// reason and means the password login stays the only one offered — the host must never fall
/// silent into no login at all.
/// </summary>
internal sealed class LeadSignIn
{
    private readonly IOptionsMonitor<LeadSignInOptions> options;
    private readonly IEnumerable<ILeadSignIn> leads;
    private readonly IEnumerable<IMountOwnerRegistry> registries;
    private readonly ILogger<LeadSignIn> logger;
    /// <summary>
    /// The last state seen, swapped atomically in Remember so that concurrent resolutions log a
    /// change once rather than on every call.
    /// </summary>
    private LeadSignInState? last;

    public LeadSignIn(
        IOptionsMonitor<LeadSignInOptions> options,
        IEnumerable<ILeadSignIn> leads,
        IEnumerable<IMountOwnerRegistry> mounts,
        ILogger<LeadSignIn> logger)
    {
        this.options = options;
        this.leads = leads;
        registries = mounts;
        this.logger = logger;
    }

    internal LeadSignInOptions Options => options.CurrentValue;

    /// <summary>Name the configured mount's owner and ask whether people can log in with that CMS right now.</summary>
    internal async Task<LeadSignInState> ResolveAsync(CancellationToken cancellationToken)
    {
        // Read through CurrentValue on every call, so a configuration reload takes effect on the
        // next resolution with no restart.
        string? mount = options.CurrentValue.MountKey;
        LeadSignInState state = mount is null
            ? LeadSignInState.None
            : await ResolveMountAsync(mount, cancellationToken).ConfigureAwait(false);
        // Remembered before returning, so the log follows the state the caller actually acts on.
        Remember(state);
        return state;
    }

    /// <summary>The ready lead's provider with its label, read once per request by the startup's request-time provider builder (LeadSignInProviders).</summary>
    internal async Task<LeadSignInOffer?> OfferAsync(CancellationToken cancellationToken)
    {
        ILeadSignIn? lead = (await ResolveAsync(cancellationToken).ConfigureAwait(false)).Ready;
        if (lead is null)
        {
            return null;
        }

        string? configured = options.CurrentValue.Label;
        // A blank label falls back to the CMS name, e.g. "Log in with Example" when CmsName is
        // "Example".
        string label = string.IsNullOrWhiteSpace(configured)
            ? $"Log in with {lead.CmsName}"
            : configured.Trim();
        return new LeadSignInOffer(lead.Provider, label);
    }

    private async Task<LeadSignInState> ResolveMountAsync(string mount, CancellationToken cancellationToken)
    {
        // The owner, named from the same stores the owner registry is built from: a CMS importing a
        // profile and the profile's connection are one fact and never drift. Every registry answers
        // for the mounts it provides, so each is asked in turn; one whose store cannot be read is
        // logged and still asked, and if no registry names the mount, the mount names no connected
        // mount. The provider string (the installed plugin) is matched to a registered lead after.
        IMountOwnerRegistry? owner = null;
        foreach (IMountOwnerRegistry registry in registries)
        {
            try
            {
                // The store load's result is ignored; the call only primes the registry so the
                // TryGetOwner below answers.
                await registry.GetStoresAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning(
                    exception,
                    "The {Cms} mounts could not be loaded while the lead sign-in mount was looked up.",
                    registry.CmsName);
            }

            // Only the first registry that claims the mount is taken; later registries are not
            // asked, so the order of registration decides a clash.
            if (registry.TryGetOwner(mount, out _))
            {
                owner = registry;
                break;
            }
        }

        if (owner is null)
        {
            return new LeadSignInState(
                mount, null, null, false,
                $"No mount '{mount}' is connected to this host.");
        }

        // The CMS the mount belongs to, matched by its provider: the mount's owner (#378 #391).
        ILeadSignIn? lead = leads.FirstOrDefault(
            candidate => string.Equals(candidate.Provider, owner.Provider, StringComparison.Ordinal));
        // A mount owned by a CMS with no registered lead keeps the password login and reports the
        // CMS by name.
        if (lead is null)
        {
            return new LeadSignInState(
                mount, null, owner.CmsName, false,
                $"People cannot log in with {owner.CmsName} on this host; the lead sign-in mount '{mount}' cannot lead.");
        }

        bool canLead;
        try
        {
            canLead = await lead.CanLeadAsync(mount, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogError(exception, "{Cms} could not tell whether people can log in through the mount {Mount}.", lead.CmsName, mount);
            canLead = false;
        }

        return canLead
            ? new LeadSignInState(mount, lead, lead.CmsName, true, null)
            : new LeadSignInState(
                mount, lead, lead.CmsName, false,
                $"People cannot log in with {lead.CmsName} through the mount '{mount}' now; the host log names the reason.");
    }

    /// <summary>Name the reason a check that nobody awaits (the providers' request-time builders) could not run.</summary>
    internal void Log(Exception exception)
    {
        logger.LogError(exception, "The lead sign-in mount {Mount} could not be checked.", options.CurrentValue.MountKey);
    }

    private void Remember(LeadSignInState state)
    {
        // The exchange and the comparison together keep repeated identical states quiet: only a
        // change in mount, readiness, reason or provider is logged.
        LeadSignInState? previous = Interlocked.Exchange(ref last, state);
        if (previous is not null
            && previous.Mount == state.Mount
            && previous.CanLead == state.CanLead
            && previous.Reason == state.Reason
            && previous.Lead?.Provider == state.Lead?.Provider)
        {
            return;
        }

        if (state.Mount is null)
        {
            logger.LogInformation(
                "No lead sign-in mount is configured ({Section}:Mount): people log in with their Ixrovik password.",
                LeadSignInOptions.SectionName);
        }
        else if (state.CanLead)
        {
            logger.LogInformation(
                "Lead sign-in: people log in with {Cms} through the mount {Mount}.",
                state.CmsName, state.Mount);
        }
        else
        {
            logger.LogWarning(
                "The lead sign-in mount {Mount} cannot sign people in now: {Reason} The login page offers the password login only.",
                state.Mount, state.Reason);
        }
    }
}

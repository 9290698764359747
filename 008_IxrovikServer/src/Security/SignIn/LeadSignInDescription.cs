/*
 * Turns the lead sign-in check into a read-only entry for the Admin Integrations panel.
 * DescribeIntegration resolves the current state synchronously through the shared LeadSignIn and
 * falls back to a not-ready state when the check throws. It marks the entry unavailable only when
 * a mount is configured but cannot lead.
 */
using Ixrovik.Integrations;

namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// Reports the introspection handler's lead-sign-in configuration for the Admin Integrations panel.
/// Registered as a sibling instance of the one served through ISiteMountPageTargetProvider — a type
/// bound to both contracts would surface the network targets as integrations.
/// </summary>
internal sealed class LeadSignInDescription : Ixrovik.Integrations.IContentIntegrationInfo
{
    internal const string Id = "lead-sign-in";

    private readonly LeadSignIn lead;

    public LeadSignInDescription(LeadSignIn lead)
    {
        this.lead = lead;
    }

    public ContentIntegrationDescriptor DescribeIntegration()
    {
        LeadSignInState state;
        try
        {
            // Each call runs the full check again, which also updates LeadSignIn's remembered
            // state and its change-only logging.
            state = Task.Run(() => lead.ResolveAsync(CancellationToken.None)).GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            lead.Log(exception);
            // A failed check is logged and reported as a mount that cannot lead, so a configured
            // mount shows as needing attention instead of failing the panel.
            state = new LeadSignInState(
                lead.Options.MountKey, null, null, false,
                "The lead sign-in could not be checked; the host log names why.");
        }

        // An unset mount means password login by design, so it is not a problem. For example,
        // mount "docs" with CanLead false gives Kind "cms" and Unavailable.
        bool attentionNeeded = state.Mount is not null && !state.CanLead;
        ContentIntegrationDescriptor descriptor = new()
        {
            Id = Id,
            Name = state.CmsName is null ? "Lead sign-in" : $"Log in with {state.CmsName}",
            Kind = attentionNeeded ? "cms" : "internal",
            Description = $"The CMS people log in to Ixrovik with ({LeadSignInOptions.SectionName}).",
            CanWrite = false,
            Health = attentionNeeded ? ContentIntegrationHealth.Unavailable : ContentIntegrationHealth.Ready,
            HealthDetail = attentionNeeded
                ? $"The login page offers the password login only: {state.Reason}"
                : null,
        };
        if (state.Mount is not null)
        {
            descriptor.Details.Add(new ContentIntegrationDetail("Lead sign-in mount", state.Mount));
        }

        return descriptor;
    }
}

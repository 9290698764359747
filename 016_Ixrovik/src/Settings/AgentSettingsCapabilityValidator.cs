using System;
using System.Linq;
using Ixrovik.Content;

namespace Ixrovik.Settings;

/// <summary>
/// Revalidates a settings capability against the currently active Operation. The host's subject-state
/// authority supplies the current security stamp; this validator fails closed when no stamp is available.
/// </summary>
public sealed class AgentSettingsCapabilityValidator
{
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(1);
    private readonly IAgentSettingsSecurityStampAuthority _authority;

    public AgentSettingsCapabilityValidator(IAgentSettingsSecurityStampAuthority authority)
    {
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
    }

    /// <summary>
    /// The cheap structural checks run first; the stamp authority is consulted only when all of
    /// them pass. The first failing check sets denialReason.
    /// </summary>
    public bool IsValid(AgentSettingsCapability? capability, Guid currentOperationId, string requestedAction, DateTimeOffset now, out string denialReason)
    {
        if (capability == null) return Deny("missing-capability", out denialReason);
        if (currentOperationId == Guid.Empty || capability.OperationId != currentOperationId) return Deny("operation-mismatch", out denialReason);
        if (capability.Subject == null || capability.Subject.Kind == ActingSubjectKind.Unknown) return Deny("unknown-subject", out denialReason);
        // The window is half-open: valid from IssuedAt inclusive up to ExpiresAt exclusive.
        if (capability.IssuedAt > now || capability.ExpiresAt <= now) return Deny("expired-or-not-yet-valid", out denialReason);
        // The contract caps a capability at one hour. This fail-closed check defends against a malformed
        // or coordinated issuer/validator mistake letting a capability outlive that boundary.
        if (capability.ExpiresAt <= capability.IssuedAt || capability.ExpiresAt - capability.IssuedAt > MaximumLifetime) return Deny("invalid-lifetime", out denialReason);
        // Matching ignores case, but the requested action is not trimmed, unlike the actions at
        // issue time. A null action list denies.
        if (string.IsNullOrWhiteSpace(requestedAction) || !(capability.AllowedActions ?? new System.Collections.Generic.List<string>()).Contains(requestedAction, StringComparer.OrdinalIgnoreCase)) return Deny("action-not-allowed", out denialReason);
        if (string.IsNullOrWhiteSpace(capability.SecurityStamp)) return Deny("missing-security-stamp", out denialReason);

        // Fails closed when the authority has no stamp, and stamps must match exactly, including
        // case.
        var currentStamp = _authority.GetCurrentSecurityStamp(capability.Subject);
        if (string.IsNullOrWhiteSpace(currentStamp) || !string.Equals(currentStamp, capability.SecurityStamp, StringComparison.Ordinal))
            return Deny("stale-security-stamp", out denialReason);
        // The manage right is checked again, so removing it revokes capabilities that are still
        // live.
        if (!_authority.CanManageAgentSettings(capability.Subject)) return Deny("not-a-manager", out denialReason);

        denialReason = string.Empty;
        return true;
    }

    private static bool Deny(string reason, out string denialReason)
    {
        denialReason = reason;
        return false;
    }
}

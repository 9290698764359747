using System;
using System.Linq;
using Ixrovik.Users;

namespace Ixrovik.Settings;

/// <summary>
/// Conservative authorizer: administrator contexts require an authenticated administrator or a member
/// of the Ixrovik Administrators role. Capability contexts are validated by the capability validator.
/// </summary>
public sealed class DefaultAgentSettingsAuthorizer : IAgentSettingsAuthorizer
{
    private readonly IUserContext _userContext;
    private readonly AgentSettingsCapabilityValidator? _capabilityValidator;

    public DefaultAgentSettingsAuthorizer(IUserContext userContext, AgentSettingsCapabilityValidator? capabilityValidator = null)
    {
        _userContext = userContext ?? throw new ArgumentNullException(nameof(userContext));
        _capabilityValidator = capabilityValidator;
    }

    /// <summary>
    /// A null context denies. Administrator contexts are checked against the user context only;
    /// every other context needs a capability validator and an operation id.
    /// </summary>
    public bool CanManage(AgentSettingsAuthorizationContext? context, string action, out string? denialReason)
    {
        if (context == null)
        {
            denialReason = "missing-authorization-context";
            return false;
        }

        if (context.Kind == AgentSettingsAuthorizationKind.LiveRequest)
        {
            // Passes when the user is authenticated and is either flagged as administrator or has
            // the role "ixrovik\Administrators", matched ignoring case.
            if (_userContext.IsAuthenticated &&
                (_userContext.IsAdministrator || (_userContext.RoleNames ?? Array.Empty<string>()).Contains("ixrovik\\Administrators", StringComparer.OrdinalIgnoreCase)))
            {
                denialReason = null;
                return true;
            }
            denialReason = "administrator-required";
            return false;
        }

        // Fails closed for any unknown kind and whenever no validator was injected.
        if (context.Kind != AgentSettingsAuthorizationKind.Capability || _capabilityValidator == null || context.CurrentOperationId == null)
        {
            denialReason = "capability-validation-unavailable";
            return false;
        }
        // Uses the current UTC time for the check; denialReason is empty on success.
        return _capabilityValidator.IsValid(context.Capability, context.CurrentOperationId.Value, action, DateTimeOffset.UtcNow, out denialReason);
    }
}

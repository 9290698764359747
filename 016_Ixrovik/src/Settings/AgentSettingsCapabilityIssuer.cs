/*
 * Builds an AgentSettingsCapability for the current acting subject after checks in a fixed order:
 * operation id, known subject, manager rights, non-blank security stamp, lifetime range, then
 * action list. Each failed check throws, with the first four raised as
 * AgentSettingsOperationException tagged "forbidden". The lifetime cap is read from
 * AgentSettingsCapabilityValidator.MaximumLifetime, so issuer and validator share one bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Users;

namespace Ixrovik.Settings;

/// <summary>
/// Issues one short-lived, subject-bound capability for a runtime operation. The issuer verifies the
/// current manager and records the exact security stamp; no credential material is copied.
/// </summary>
public sealed class AgentSettingsCapabilityIssuer : IAgentSettingsCapabilityIssuer
{
    private readonly IActingSubjectAccessor _subjects;
    private readonly IAgentSettingsSecurityStampAuthority _authority;

    public AgentSettingsCapabilityIssuer(IActingSubjectAccessor subjects, IAgentSettingsSecurityStampAuthority authority)
    {
        _subjects = subjects ?? throw new ArgumentNullException(nameof(subjects));
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
    }

    public AgentSettingsCapability Issue(Guid operationId, IEnumerable<string> allowedActions, TimeSpan? lifetime = null)
    {
        if (operationId == Guid.Empty)
            throw new AgentSettingsOperationException("forbidden", "A capability requires a current operation id.");

        var subject = _subjects.Current;
        if (subject == null || subject.Kind == ActingSubjectKind.Unknown)
            throw new AgentSettingsOperationException("forbidden", "The acting subject is unknown.");
        if (!_authority.CanManageAgentSettings(subject))
            throw new AgentSettingsOperationException("forbidden", "The acting subject may not manage agent settings.");

        // The stamp is read only after the manager check passes, and it is the value the validator
        // later compares ordinally against the subject's current stamp.
        var stamp = _authority.GetCurrentSecurityStamp(subject);
        if (string.IsNullOrWhiteSpace(stamp))
            throw new AgentSettingsOperationException("forbidden", "The acting subject state cannot be verified.");

        // A null lifetime means the full one-hour maximum; zero, negative or longer values throw,
        // e.g. 90 minutes fails while 30 minutes passes.
        var duration = lifetime ?? AgentSettingsCapabilityValidator.MaximumLifetime;
        if (duration <= TimeSpan.Zero || duration > AgentSettingsCapabilityValidator.MaximumLifetime)
            throw new ArgumentOutOfRangeException(nameof(lifetime), "Capability lifetime must be positive and no longer than one hour.");

        // Blank entries are dropped and the rest are trimmed, deduplicated ignoring case (keeping
        // the first spelling) and sorted ordinally, so [" Read", "read", "", "Write"] becomes
        // ["Read", "Write"].
        var actions = (allowedActions ?? Enumerable.Empty<string>())
            .Where(action => !string.IsNullOrWhiteSpace(action))
            .Select(action => action.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(action => action, StringComparer.Ordinal)
            .ToList();
        if (actions.Count == 0)
            throw new ArgumentException("At least one allowed action is required.", nameof(allowedActions));

        // One timestamp feeds both fields, so ExpiresAt minus IssuedAt equals the chosen duration
        // exactly.
        var issuedAt = DateTimeOffset.UtcNow;
        return new AgentSettingsCapability
        {
            OperationId = operationId,
            Subject = subject,
            AllowedActions = actions,
            IssuedAt = issuedAt,
            ExpiresAt = issuedAt.Add(duration),
            SecurityStamp = stamp
        };
    }
}

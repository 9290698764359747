using System;

namespace Ixrovik.Extensions.Attribution;

/// <summary>
/// Whether current renders may take what the hosting layer says about the operator and hand the expression engine a
/// projection of it, or the expression stays undetermined. The refusal carries the gate that refused and an optional
/// reason.
/// </summary>
public sealed class ProjectionAuthoring
{
    /// <summary>The allowed outcome; carries nothing.</summary>
    public static ProjectionAuthoring Allowed { get; } = new(ProjectionAuthoringStatus.Allowed, null);

    public static ProjectionAuthoring Refused(ProjectionAuthoringStatus status, string reason = null)
    {
        // A refusal must name a status other than Allowed, so MayAuthor is true only for the
        // Allowed singleton.
        if (status == ProjectionAuthoringStatus.Allowed)
        {
            throw new ArgumentException("A refusal names the gate that refused.", nameof(status));
        }

        // A blank reason is stored as null.
        return new ProjectionAuthoring(status, string.IsNullOrWhiteSpace(reason) ? null : reason);
    }

    ProjectionAuthoring(ProjectionAuthoringStatus status, string reason)
    {
        Status = status;
        Reason = reason;
    }

    public ProjectionAuthoringStatus Status { get; }

    public string Reason { get; }

    public bool MayAuthor => Status == ProjectionAuthoringStatus.Allowed;
}

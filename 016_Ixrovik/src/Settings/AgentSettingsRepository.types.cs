
namespace Ixrovik.Settings;

public sealed class AgentSettingsFolderDocumentDto
{
    public Guid Id { get; set; }

    /// <summary>"manual-section" or "agent-profile"</summary>
    public string OwnerArea { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
    public Guid? ParentId { get; set; }
    public int SortOrder { get; set; }

    /// <summary>
    /// Document revision.
    /// </summary>
    public string Revision { get; set; } = string.Empty;

    public AgentSettingsOrigin Origin { get; set; }
    public bool HasOverride { get; set; }

    /// <summary>
    /// True if the data this row reads still needs recovery.
    /// </summary>
    public bool RecoveryPending { get; set; }

    public bool CanEdit { get; set; }
    public bool CanReset { get; set; }
    public bool CanDelete { get; set; }

    /// <summary>Why the row cannot be edited, if it cannot.</summary>
    public string? ReadOnlyReason { get; set; }

    /// <summary>
    /// The folder entry's own identity, if any.
    /// </summary>
    public Guid? ItemId { get; set; }

    /// <summary>
    /// Id of the pending mutation for this document, null when nothing is pending.
    /// </summary>
    public Guid? MutationId { get; set; }
}

/// <summary>
/// Persisted state of one settings document: the effective, shipped and stored values.
/// </summary>
public sealed class AgentSettingsRepositoryState<T>
{
    public string Area { get; set; } = string.Empty;
    public Guid Id { get; set; }
    public string Revision { get; set; } = string.Empty;
    public T? Effective { get; set; }
    public T? Shipped { get; set; }

    /// <summary>The value reconstructed from the stored row alone.</summary>
    public T? Stored { get; set; }
    public AgentSettingsOrigin Origin { get; set; }
    public bool HasOverride { get; set; }

    /// <summary>See <see cref="AgentSettingsFolderDocumentDto.RecoveryPending"/>.</summary>
    public bool RecoveryPending { get; set; }

    /// <summary>Id of the item, if any.</summary>
    public Guid? ItemId { get; set; }
}

public sealed class AgentSettingsRepositoryMutationResult<T>
{
    public AgentSettingsRepositoryState<T>? State { get; set; }
    public bool Deleted { get; set; }
    public bool Replayed { get; set; }
    public Guid MutationId { get; set; }
}

/// <summary>
/// Typed throw for repository operations: stable code, a user/agent message, and the
/// originating exception; current state stays on <see cref="Current"/> and its revision
/// on <see cref="CurrentRevision"/> for concurrency conflicts.
/// </summary>
public sealed class AgentSettingsOperationException : Exception
{
    /// <summary>
    /// Current and CurrentRevision are filled for concurrency conflicts so the caller can retry
    /// against the latest state.
    /// </summary>
    public AgentSettingsOperationException(string code, string message, object? current = null, string? currentRevision = null, IReadOnlyList<AgentSettingsFieldErrorDto>? fieldErrors = null, object? detail = null, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
        Current = current;
        CurrentRevision = currentRevision;
        FieldErrors = fieldErrors;
        Detail = detail;
    }

    public string Code { get; }
    public object? Current { get; }
    public string? CurrentRevision { get; }
    public IReadOnlyList<AgentSettingsFieldErrorDto>? FieldErrors { get; }
    public object? Detail { get; }
}

/// <summary>
/// Caller role for a repository mutation.
/// </summary>
public sealed class AgentSettingsAuthorizationContext
{
    public AgentSettingsAuthorizationKind Kind { get; set; }
    public Guid? CurrentOperationId { get; set; }
    public AgentSettingsCapability? Capability { get; set; }

    /// <summary>
    /// A live request carries no operation id and no capability.
    /// </summary>
    public static AgentSettingsAuthorizationContext LiveRequest() => new()
    {
        Kind = AgentSettingsAuthorizationKind.LiveRequest
    };

    /// <summary>
    /// A capability context needs a capability; a null one throws before the context is built.
    /// </summary>
    public static AgentSettingsAuthorizationContext ForCapability(
        Guid currentOperationId,
        AgentSettingsCapability capability) => new()
        {
            Kind = AgentSettingsAuthorizationKind.Capability,
            CurrentOperationId = currentOperationId,
            Capability = capability ?? throw new ArgumentNullException(nameof(capability))
        };
}

using Ixrovik.Server.Security;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>
/// Summary of one CMS account linked to a mount, as the status surfaces show it.
/// </summary>
internal sealed record MountAccountLinkState(
    long                    Id,
    string                  CmsUserId,
    string                  CmsUserEmail,
    string                  Origin,
    DateTime                LinkedAtUtc,
    DateTime?               LastValidatedUtc,
    bool                    IsBroken,
    string?                 BrokenReason,
    bool                    TokenHeldByAnotherLink)
{
    /// <summary>Single mapping from a link record to the summary the status surfaces show.</summary>
    internal static MountAccountLinkState Of(LinkedCmsTokenRecord record, bool tokenHeldByAnotherLink)
        => new(
            record.Id,
            record.CmsUserId,
            record.CmsUserEmail,
            LinkedAccountOrigins.Spelling(record.Origin),
            record.LinkedAtUtc,
            record.LastValidatedUtc,
            record.BrokenReason is not null,
            record.BrokenReason,
            tokenHeldByAnotherLink);
}

/// <summary>
/// The addressed connection for an account-link operation, or the red verdict
/// that stopped it. <see cref="NotConnected"/> means there is no connection to link
/// an account to.
/// </summary>
public sealed class MountAccountLinkTarget
{
    /// <summary>
    /// Shared by every instance without a connection, so Location is never null and callers need no
    /// null check before reading it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> NoLocation =
        new Dictionary<string, object?>(StringComparer.Ordinal);

    /// <summary>No connection to link an account to.</summary>
    public static MountAccountLinkTarget NotConnected { get; } = new(null, null, NoLocation, null);

    /// <summary>
    /// Private so the only states are NotConnected, a connection from Of, or a refusal from
    /// Refused; a refused target always has a null Scope and so is never Linkable.
    /// </summary>
    private MountAccountLinkTarget(
        string?                          storeId,
        string?                          scope,
        IReadOnlyDictionary<string, object?> location,
        string?                          refusal)
    {
        StoreId  = storeId;
        Scope    = scope;
        Location = location;
        Refusal  = refusal;
    }

    /// <summary>The connection this operation addresses.</summary>
    public static MountAccountLinkTarget Of(
        string                           storeId,
        string                           scope,
        IReadOnlyDictionary<string, object?> location)
    {
        // A blank store or scope would leave Scope non-null and make the target Linkable while it
        // names no connection, so both are rejected up front.
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        ArgumentNullException.ThrowIfNull(location);

        // Refusal stays null here, which keeps a linkable target and a refused one mutually
        // exclusive.
        return new(storeId, scope, location, null);
    }

    /// <summary>The red verdict that stopped the work, with its operator-facing reason.</summary>
    public static MountAccountLinkTarget Refused(string reason)
    {
        // A blank reason would make a refused target look the same as NotConnected, since both
        // have a null Scope; requiring text keeps the two distinguishable.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        // Store and scope stay null so a refused target is never Linkable.
        return new(null, null, NoLocation, reason);
    }

    /// <summary>True when this operation addresses a connection.</summary>
    public bool Linkable => Scope is not null;

    /// <summary>The connected store of the connection, when there is one.</summary>
    public string? StoreId { get; }

    /// <summary>The account scope naming the connection, when there is one.</summary>
    public string? Scope { get; }

    /// <summary>The resolved location shown to operators, empty when there is none.</summary>
    public IReadOnlyDictionary<string, object?> Location { get; }

    /// <summary>The reason the work stopped, when it stopped red.</summary>
    public string? Refusal { get; }
}

/// <summary>
/// The validated unlink operation for one account link of a mount.
/// </summary>
public sealed record MountAccountUnlink<TSettings>(
    MountSettingsTarget<TSettings>    Mount,
    MountAccountLinkTarget            Target,
    Guid                              SubjectId,
    LinkedCmsTokenRecord              ActiveLink,
    ILinkedCmsTokenVault              Vault)
    where TSettings : class;

/// <summary>
/// Page contract for disconnecting a mount: the connection's revision guards the
/// targeting, <see cref="MutationId"/> identifies this submit.
/// </summary>
internal sealed record MountDisconnectRequest(
    int                                   ExpectedMountRevision,
    int?                                  ExpectedRevision,
    Guid                                  MutationId);

/// <summary>
/// Page contract for unlinking one account: the connection's revision guards the
/// targeting, the store identifier verifies the link's connection.
/// </summary>
internal sealed record MountAccountUnlinkRequest(
    int                                   ExpectedMountRevision,
    string?                               ExpectedStoreId);

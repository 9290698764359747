/*
 * Holds one OAuth attempt: provider, optional subject, purpose, token, state hash, expiry and
 * consumption times, and optional mount target, correlation, return and popup data.
 */
using System.Security.Cryptography;

namespace Ixrovik.Server.Security.OAuth;

public sealed record OAuthAttemptRecord(
    Guid Id,
    string Provider,
    Guid? SubjectId,
    string Purpose,
    string Token,
    byte[] StateHash,
    DateTime? ConsumedAtUtc,
    DateTime ExpiresAtUtc,
    string? MountKey,
    int? TargetMountRevision,
    string? TargetStoreId,
    string? TargetScope,
    byte[]? CorrelationHash = null,
    string? ReturnUrl = null,
    bool Popup = false,
    string? PopupAttempt = null)
{
    /// <summary>
    /// True only when both the mount key and the revision are set; the store id and scope play no
    /// part.
    /// </summary>
    public bool HasImmutableTarget => MountKey is not null && TargetMountRevision.HasValue;
}

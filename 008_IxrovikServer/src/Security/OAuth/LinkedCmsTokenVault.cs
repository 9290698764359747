/*
 * Holds the data that starts a connector attempt, and an exception for an OAuth app that changed
 * after it was loaded, which may carry the revision it now has.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace Ixrovik.Server.Security.OAuth;

public sealed record ConnectorAttemptStart(
    Guid Id, string Purpose, Guid? SubjectId, string State, byte[] CorrelationHash, TimeSpan Lifetime, string MountKey, int MountRevision, string StoreId, string? Scope,
    string ReturnUrl, bool Popup, string? PopupAttempt = null);

public sealed class OAuthAppConflictException(int? currentRevision)
    : Exception("The OAuth app changed after it was loaded.")
{
    public int? CurrentRevision { get; } = currentRevision;
}

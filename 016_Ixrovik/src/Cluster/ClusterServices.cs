/*
 * Defines string names for realtime delivery targets and the registry contract a cluster uses for
 * routing. The registry covers four linked record sets. Instance heartbeats are keyed by instance
 * id, and sessions are written together with an instance id. Topic subscriptions are keyed by
 * session id, and replay nonces by source instance and key id. Many reads take a ttl argument, so
 * each caller picks its own liveness window.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;

namespace Ixrovik.Cluster;

/// <summary>
/// As const fields these values are copied into calling assemblies at compile time, so changing one
/// needs those callers rebuilt.
/// </summary>
public static class ClusterRealtimeTargetKind
{
    public const string Session = "session";
    public const string User = "user";
    public const string Topic = "topic";
    public const string Broadcast = "broadcast";
    public const string UserOrTopic = "userOrTopic";
}

public interface IClusterRegistryStore
{
    void UpsertInstanceHeartbeat(ClusterInstanceRegistration registration);
    void MarkInstanceInactive(string instanceId);
    int DeleteStaleInstance(string instanceId, TimeSpan ttl, string currentInstanceId);
    IReadOnlyList<ClusterInstanceRoute> GetRegisteredInstances();
    IReadOnlyList<ClusterInstanceRoute> GetLiveInstances(TimeSpan ttl);
    ClusterInstanceRoute? GetLiveInstance(string instanceId, TimeSpan ttl);

    void UpsertSession(ClusterSessionRegistration registration);
    void UpsertSessions(IEnumerable<ClusterSessionRegistration> registrations);
    void TouchSession(Guid sessionId, string instanceId);
    void MarkSessionDisconnected(Guid sessionId, string instanceId);
    /// <summary>
    /// Revocation takes a required source plus an optional reason, actor and correlation id;
    /// RestoreSession takes only the session id, and GetRevokedSessions reads revoked entries back
    /// by id.
    /// </summary>
    void MarkSessionRevoked(Guid sessionId, string? reason, string? revokedBy, string source, string? correlationId);
    void RestoreSession(Guid sessionId);
    int DeleteStaleSessions(TimeSpan olderThan);
    ClusterSessionRoute? GetSession(Guid sessionId);
    ClusterSessionRoute? GetLiveSession(Guid sessionId, TimeSpan ttl);
    IReadOnlyList<ClusterSessionRoute> GetLiveSessionsForUser(string userId, TimeSpan ttl);
    IReadOnlyList<ClusterSessionRoute> GetLiveSessionsForSubject(string subjectId, TimeSpan ttl);
    IReadOnlyList<ClusterSessionRoute> GetLiveSessions(TimeSpan ttl);
    IReadOnlyList<ClusterSessionRoute> GetSessions(IEnumerable<Guid> sessionIds);
    IReadOnlyList<ClusterSessionRoute> GetRevokedSessions(IEnumerable<Guid> sessionIds);
    IReadOnlyList<ClusterSessionRoute> GetLiveSessions(IEnumerable<Guid> sessionIds, TimeSpan ttl);
    /// <summary>
    /// Returns a result object rather than a bool; subjectId defaults to null and is the only
    /// optional parameter in this interface.
    /// </summary>
    ClusterBrowserOwnershipResult ClaimBrowserOwnership(Guid currentSessionId, string instanceId, string userId, string browserId, TimeSpan ttl, bool consumesLicenseSeat, string? subjectId = null);
    int CountActiveLicenseUsers(TimeSpan ttl);
    IReadOnlyList<ClusterSessionRoute> GetActiveLicenseSessions(TimeSpan ttl);

    void UpsertSubscription(ClusterSubscription subscription);
    void UpsertSubscriptions(IEnumerable<ClusterSubscription> subscriptions);
    void RemoveSubscription(Guid sessionId, string topicType, string topicKey);
    void RemoveSubscriptionsForSession(Guid sessionId);
    IReadOnlyList<ClusterSessionRoute> GetLiveTopicSubscribers(string topicType, string topicKey, TimeSpan ttl);
    IReadOnlyDictionary<Guid, string> GetLiveTopicKeysByTopicType(string topicType, TimeSpan ttl);

    bool TryRegisterReplayNonce(string sourceInstanceId, string keyId, string nonce, DateTime issuedAtUtc);
    void CleanupReplayNonces(DateTime olderThanUtc);
}

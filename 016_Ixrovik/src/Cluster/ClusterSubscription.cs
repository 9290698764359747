/*
 * Records one session's interest in a topic, split into type and key, with an optional expiry
 * time.
 */
using System;

namespace Ixrovik.Cluster;

public sealed class ClusterSubscription
{
    public Guid SessionId { get; set; }

    public string? InstanceId { get; set; }

    public string? SubjectId { get; set; }

    public string? UserId { get; set; }

    public string? TopicType { get; set; }

    public string? TopicKey { get; set; }

    public DateTime? ExpiresUtc { get; set; }
}

/*
 * Carries one realtime message between cluster instances: a message type, a JSON payload, and a
 * target made of a kind plus a value, a user name or a topic. ValidateForDelivery checks the
 * target fields that the kind needs. The TopicType and TopicKey getters split the topic text at
 * its first colon.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Cluster;

public sealed class ClusterRealtimeEnvelope
{
    public string? MessageType { get; set; }

    public JToken? Payload { get; set; }

    public string? TargetKind { get; set; }

    public string? TargetValue { get; set; }

    public string? TargetUserName { get; set; }

    public string? TargetTopic { get; set; }

    public string? SourceInstanceId { get; set; }

    public string? CorrelationId { get; set; }

    public IDictionary<string, string>? Filters { get; set; }

    /// <summary>
    /// Throws ArgumentException on the first missing field and otherwise returns nothing. Kind
    /// comparisons ignore case. Every kind other than userOrTopic and broadcast, unknown ones
    /// included, requires TargetValue.
    /// </summary>
    public void ValidateForDelivery()
    {
        if (string.IsNullOrWhiteSpace(MessageType))
        {
            throw new ArgumentException("MessageType is required.", nameof(MessageType));
        }

        if (string.IsNullOrWhiteSpace(TargetKind))
        {
            throw new ArgumentException("TargetKind is required.", nameof(TargetKind));
        }

        // userOrTopic needs both a user name and a topic, and TargetValue is not checked in this
        // branch.
        if (string.Equals(TargetKind, "userOrTopic", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(TargetUserName))
            {
                throw new ArgumentException("TargetUserName is required for UserOrTopic.", nameof(TargetUserName));
            }

            if (string.IsNullOrWhiteSpace(TargetTopic))
            {
                throw new ArgumentException("TargetTopic is required for UserOrTopic.", nameof(TargetTopic));
            }
        }
        else if (!string.Equals(TargetKind, "broadcast", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(TargetValue))
        {
            throw new ArgumentException("TargetValue is required for non-broadcast messages.", nameof(TargetValue));
        }
    }

    /// <summary>
    /// The topic comes from TargetValue for kind topic or from TargetTopic for userOrTopic, and any
    /// other kind gives null.
    /// </summary>
    public string? TopicType
    {
        get
        {
            var topic = string.Equals(TargetKind, "topic", StringComparison.OrdinalIgnoreCase)
                ? TargetValue
                : string.Equals(TargetKind, "userOrTopic", StringComparison.OrdinalIgnoreCase)
                    ? TargetTopic
                    : null;
            if (topic is null)
            {
                return null;
            }

            // A limit of two keeps later colons in the key: "page:a:b" gives type "page" and key
            // "a:b", "page:" gives key "", and text with no colon gives null for both.
            var parts = topic.Split([':'], 2);
            return parts.Length == 2 ? parts[0] : null;
        }
    }

    public string? TopicKey
    {
        get
        {
            var topic = string.Equals(TargetKind, "topic", StringComparison.OrdinalIgnoreCase)
                ? TargetValue
                : string.Equals(TargetKind, "userOrTopic", StringComparison.OrdinalIgnoreCase)
                    ? TargetTopic
                    : null;
            if (topic is null)
            {
                return null;
            }

            var parts = topic.Split([':'], 2);
            return parts.Length == 2 ? parts[1] : null;
        }
    }
}

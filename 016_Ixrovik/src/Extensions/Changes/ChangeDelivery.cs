using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Changes;

/// <summary>
/// One delivery as it arrived: the headers the engine sent and the body it put on the wire.
///
/// Headers are case-insensitive, because HTTP makes them so and a delivery's casing is not ours to
/// decide.
/// </summary>
public sealed class InboundDelivery
{
    private readonly IReadOnlyDictionary<string, string> _headers;

    public InboundDelivery(
        string storeId,
        IReadOnlyDictionary<string, string>? headers,
        string? body)
    {
        if (string.IsNullOrWhiteSpace(storeId))
            throw new ArgumentException("A delivery belongs to one store.", nameof(storeId));

        StoreId = storeId;

        // Rebuilt with a case-insensitive comparer whatever the caller passed. When two keys
        // differ only in case, the later one wins.
        Dictionary<string, string> normalised = new(StringComparer.OrdinalIgnoreCase);
        if (headers != null)
        {
            foreach (KeyValuePair<string, string> pair in headers)
            {
                // Empty header names are dropped; a null value is kept as empty so the header
                // still counts as present.
                if (string.IsNullOrEmpty(pair.Key)) continue;
                normalised[pair.Key] = pair.Value ?? string.Empty;
            }
        }

        _headers = normalised;
        // A missing body reads as empty, so parsers never meet null.
        Body = body ?? string.Empty;
    }

    public string StoreId { get; }

    public IReadOnlyDictionary<string, string> Headers => _headers;

    public string Body { get; }

    /// <summary>
    /// Looked up without regard to case; absent gives null, a present header with no value gives
    /// empty.
    /// </summary>
    public string? Header(string name) => _headers.TryGetValue(name, out string? value) ? value : null;
}

/// <summary>
/// What one delivery means, before the listener decides whether to believe it.
///
/// Authenticity is the listener's problem: it answers 401 first and only then calls this, because a
/// delivery that names the wrong store is not trustworthy enough to refuse on.
/// </summary>
public sealed class InboundParse
{
    private InboundParse(
        IReadOnlyList<InboundChange> changes,
        InboundRefusal? refusal,
        string? detail)
    {
        Changes = changes;
        Refusal = refusal;
        Detail = detail;
    }

    public IReadOnlyList<InboundChange> Changes { get; }

    public InboundRefusal? Refusal { get; }

    public string? Detail { get; }

    public static InboundParse Accepted(IReadOnlyList<InboundChange> changes) =>
        new(changes ?? throw new ArgumentNullException(nameof(changes)), null, null);

    /// <summary>
    /// A refused parse always carries no changes, so a caller cannot act on part of a refused
    /// delivery.
    /// </summary>
    public static InboundParse Refused(InboundRefusal refusal, string detail) =>
        new(Array.Empty<InboundChange>(), refusal, detail);
}

/// <summary>
/// One resource's change, as far as the delivery said.
///
/// `nativeId` is the resource's identity in its own store and `itemId` is Ixrovik's where the
/// adapter could tell, so the content facts can be named without reverse-mapping a native id.
/// `revision` is the revision the new state was committed from, and there is none where there was
/// none to record.
/// </summary>
public sealed class InboundChange
{
    public InboundChange(
        string storeId,
        string resourceKind,
        string nativeId,
        Guid? itemId,
        InboundChangeKind kind,
        RevisionIdentity? revision,
        string? nativeActor,
        DateTimeOffset? occurredAtUtc,
        string deliveryKey,
        Guid? templateId = null)
    {
        if (string.IsNullOrWhiteSpace(storeId)) throw new ArgumentException("A change belongs to one store.", nameof(storeId));
        if (string.IsNullOrWhiteSpace(resourceKind)) throw new ArgumentException("A change names its resource kind.", nameof(resourceKind));
        if (string.IsNullOrWhiteSpace(nativeId)) throw new ArgumentException("A change names its resource.", nameof(nativeId));
        if (string.IsNullOrWhiteSpace(deliveryKey)) throw new ArgumentException("A change carries its delivery key.", nameof(deliveryKey));

        StoreId = storeId;
        ResourceKind = resourceKind;
        NativeId = nativeId;
        // Guid.Empty is treated as no id, so an all-zero value is never taken for a real item.
        ItemId = itemId is { } id && id != Guid.Empty ? id : null;
        Kind = kind;
        Revision = revision;
        // A blank actor becomes null, so it does not look like a named actor.
        NativeActor = string.IsNullOrWhiteSpace(nativeActor) ? null : nativeActor;
        OccurredAtUtc = occurredAtUtc;
        DeliveryKey = deliveryKey;
        // Like ItemId, an empty template id means the body named none.
        TemplateId = templateId is { } template && template != Guid.Empty ? template : null;
    }

    /// <summary>The engine-native id of the store whose event this is, echoed by the delivery.</summary>
    public string StoreId { get; }

    /// <summary>The engine's resource kind, which a friendly topic decodes back into.</summary>
    public string ResourceKind { get; }

    public string NativeId { get; }

    /// <summary>Ixrovik's id where the delivery held it.</summary>
    public Guid? ItemId { get; }

    /// <summary>Whether the resource changed or left.</summary>
    public InboundChangeKind Kind { get; }

    /// <summary>The revision the delivered state now holds, where there is one to name.</summary>
    public RevisionIdentity? Revision { get; }

    /// <summary>The actor the engine reports. Context, never authority: the content facts carry no actor.</summary>
    public string? NativeActor { get; }

    public DateTimeOffset? OccurredAtUtc { get; }

    /// <summary>
    /// The delivery key the engine generated when it stored the listener's message, which is what lets
    /// an uncertain adoption be confirmed in exact resource, revision and actor terms rather than in
    /// timestamp proximity.
    /// </summary>
    public string DeliveryKey { get; }

    /// <summary>
    /// The engine-native id of the template a page's state now selects, carried inside a page's own
    /// body, or null where the body named none.
    /// </summary>
    public Guid? TemplateId { get; }
}

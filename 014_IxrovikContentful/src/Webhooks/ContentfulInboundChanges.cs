using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Reader;
using Ixrovik.Extensions.Changes;
using Ixrovik.Content.Contracts;

using Microsoft.Extensions.Logging;

namespace Ixrovik.Contentful.Webhooks;

/// <summary>
/// A reader's own eyes on Contentful's webhooks. The receiver is one per platform and keeps the
/// signature, the delivery and the fan-out; this keeps the body and following the change it names.
///
/// <para>The body carries only the topic and the resource's <c>sys</c> identity. A change names
/// its topic once, in the body or in the header, and a second copy that differs is refused rather
/// than chosen between.</para>
///
/// <para>Publish, unpublish, archive and delete are observed as well as the save itself:
/// Contentful reports each under its own topic.</para>
/// </summary>
public sealed class ContentfulInboundChanges : IInboundChangeExtension, IContentExtension
{
    public const string EntryKind = "entry";
    public const string AssetKind = "asset";
    public const string ContentTypeKind = "contentType";

    /// <summary>The header Contentful delivers the topic in.</summary>
    public const string TopicHeader = "X-Contentful-Topic";

    /// <summary>The header a delivery's own idempotency key rides in, retries included.</summary>
    public const string IdempotencyHeader = "X-Contentful-Idempotency-Key";

    private const string TopicPrefix = "ContentManagement.";

    private readonly string _storeId;
    private readonly ContentfulItemProvider _provider;

    public ContentfulInboundChanges(string storeId, ContentfulItemProvider provider)
    {
        if (string.IsNullOrWhiteSpace(storeId))
            throw new ArgumentException("A reader belongs to one named store.", nameof(storeId));

        _storeId = storeId;
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public InboundParse Parse(InboundDelivery delivery)
    {
        ArgumentNullException.ThrowIfNull(delivery);

        JsonObject? root;
        // MaxDepth 8 is ample for a body that may hold only the topic and a flat sys, so deeper
        // nesting fails here as JSON that is too deep and is refused as not JSON.
        try { root = JsonNode.Parse(delivery.Body, documentOptions: new JsonDocumentOptions { MaxDepth = 8 }) as JsonObject; }
        catch (JsonException) { return InboundParse.Refused(InboundRefusal.Malformed, "not JSON"); }
        if (root is null)
            return InboundParse.Refused(InboundRefusal.Malformed, "not a JSON object");

        // Only "topic" and "sys" may appear at the top level; any other name refuses the whole
        // delivery, and the name is cut to 40 characters for the message.
        foreach (var (name, _) in root)
            if (name is not ("topic" or "sys"))
                return InboundParse.Refused(InboundRefusal.NotIdentityOnly, $"a property beyond the identity: {Short(name)}");

        if (root["sys"] is not JsonObject sys)
            return InboundParse.Refused(InboundRefusal.Malformed, "no sys");

        // Only the identity's own properties are allowed. A property beyond it is
        // refused, and a smuggled object in a scalar slot is no identity either.
        foreach (var (name, value) in sys)
        {
            if (!ContentfulWebhookPayload.SysProperties.Contains(name, StringComparer.Ordinal))
                return InboundParse.Refused(InboundRefusal.NotIdentityOnly, $"a property beyond the identity: sys.{Short(name)}");

            // A sys value that is an object or array is refused even when its name is allowed, so
            // every later Text read sees a scalar or nothing.
            if (value is JsonObject or JsonArray)
                return InboundParse.Refused(InboundRefusal.NotIdentityOnly, $"sys.{name} is a whole object, not an id");
        }

        // The body, and the notification's own declaration of it: one fact, copied twice,
        // and a copy that disagrees with its source is no delivery at all. Where both are
        // present they must agree; the declaration stands in for a body that carries none.
        var fromBody = Text(root["topic"]);
        var fromHeader = delivery.Header(TopicHeader);
        string? topic;
        // With no topic in the body, a blank header leaves the topic null, and TryAction then
        // refuses it as unknown.
        if (fromBody is null)
            topic = string.IsNullOrWhiteSpace(fromHeader) ? null : fromHeader.Trim();
        else if (!string.IsNullOrWhiteSpace(fromHeader)
                 && !string.Equals(fromBody, fromHeader.Trim(), StringComparison.Ordinal))
            return InboundParse.Refused(InboundRefusal.Malformed, "the topic and its header differ");
        else
            topic = fromBody;

        if (!TryAction(topic, out var resourceKind, out var action))
            return InboundParse.Refused(InboundRefusal.Malformed, "an unknown topic");

        var storeBinding = _provider.StoreBinding;
        var space = Text(sys["space"]);
        var environment = Text(sys["environment"]);
        if (space is null || environment is null)
            return InboundParse.Refused(InboundRefusal.Malformed, "no space or environment");

        // A delivery from another space or environment is not this reader's. The
        // environment may be named by its alias as well as by its concrete id.
        var bindingSpace = storeBinding?.SpaceId ?? _provider.Options.SpaceId;
        // A store binding wins over the provider's options; without one, the options alone name
        // the space and environment, and no alias is accepted.
        var bindingEnvironment = storeBinding?.ConcreteEnvironmentId ?? _provider.Options.Environment;

        // The space must match exactly, while the environment may match either the concrete id or
        // the requested name, so a delivery naming an alias still counts as this store's.
        if (!string.Equals(space, bindingSpace, StringComparison.Ordinal)
            || (!string.Equals(environment, bindingEnvironment, StringComparison.Ordinal)
                && !string.Equals(environment, storeBinding?.RequestedEnvironment, StringComparison.Ordinal)))
            return InboundParse.Refused(InboundRefusal.NotThisStore, "another space or environment");

        // The id is capped: a row's key is how every later revision is told the same
        // document, so an id too long to store could not be followed either.
        // Contentful's own ids are not this long.
        var id = Text(sys["id"]);
        if (id is null || id.Length > 256)
            return InboundParse.Refused(InboundRefusal.Malformed, "no id");

        // `version` may arrive as a number or as a numeric string.
        int? version = sys["version"] is JsonValue version0
            && (version0.TryGetValue<int>(out var integer)
                || (version0.TryGetValue<string>(out var word) && int.TryParse(word, out integer)))
            ? integer : null;

        // `updatedBy` is the editor of a save and `deletedBy` the deleter of a delete,
        // both optional.
        var actor = Text(sys["updatedBy"]) ?? Text(sys["deletedBy"]);

        // A content type gets no item id: only entries and assets map to a stable GUID.
        var itemId = resourceKind switch
        {
            EntryKind => ContentfulIds.Entry(id),
            AssetKind => ContentfulIds.Asset(id),
            _ => default(Guid?),
        };

        // An entry's content type id longer than 256 characters leaves TopicId null rather than
        // refusing the change.
        var template = resourceKind == EntryKind ? Text(sys[ContentTypeKind]) : null;
        var itemTemplateId = template is { Length: <= 256 } ? ContentfulIds.Template(template) : default(Guid?);

        // The null-forgiving operator holds because TryAction has already returned false for a
        // null or blank topic.
        var key = DeliveryKey(delivery.Header(IdempotencyHeader), topic!, id, version);

        return InboundParse.Accepted(new[]
        {
            new InboundChange(
                storeId: _storeId,
                resourceKind: resourceKind,
                nativeId: id,
                itemId: itemId,
                kind: action,
                revision: ContentfulRevisions.OfDelivered(version),
                nativeActor: Short(actor, 128),
                occurredAtUtc: null,
                deliveryKey: key,
                templateId: itemTemplateId)
        });
    }

    public Task FollowAsync(
        IReadOnlyList<InboundChange> changes,
        bool announce,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(changes);

        // Changes from other stores are dropped; an empty remainder completes at once without
        // calling the provider.
        var own = changes.Where(change => string.Equals(change.StoreId, _storeId, StringComparison.Ordinal)).ToList();
        return own.Count == 0 ? Task.CompletedTask : _provider.FollowNotifiedChangesAsync(own, announce, cancellationToken);
    }

    /// <summary>One <c>ContentManagement.&lt;type&gt;.&lt;action&gt;</c> topic as the kind it acts on and the change it does.</summary>
    internal static bool TryAction(string? topic, out string resourceKind, out InboundChangeKind kind)
    {
        resourceKind = string.Empty;
        kind = default;
        if (string.IsNullOrWhiteSpace(topic))
            return false;

        // The topic is accepted with or without its prefix.
        var rest = topic.StartsWith(TopicPrefix, StringComparison.Ordinal) ? topic[TopicPrefix.Length..] : topic;
        var dot = rest.IndexOf('.', StringComparison.Ordinal);
        // A topic with no dot, or one starting with a dot, has no type and is refused.
        if (dot <= 0)
            return false;

        var type = rest[..dot];
        var action = rest[(dot + 1)..];

        if (type == "ContentType")
        {
            // A content type's change is a schema change, whatever its action.
            if (action is not ("publish" or "unpublish" or "delete" or "save" or "create"))
                return false;

            resourceKind = ContentTypeKind;
            kind = InboundChangeKind.ModelChanged;
            return true;
        }

        if (type is not ("Entry" or "Asset"))
            return false;

        resourceKind = type == "Entry" ? EntryKind : AssetKind;

        var found = action switch
        {
            "create" => InboundChangeKind.Created,
            // `auto_save` is a save like any other.
            "save" or "auto_save" => InboundChangeKind.Saved,
            "archive" => InboundChangeKind.Archived,
            "unarchive" => InboundChangeKind.Unarchived,
            "publish" => InboundChangeKind.Published,
            "unpublish" => InboundChangeKind.Unpublished,
            "delete" => InboundChangeKind.Deleted,
            _ => (InboundChangeKind?)null,
        };

        if (!found.HasValue)
            return false;

        kind = found.Value;
        return true;
    }

    /// <summary>
    /// A delivery's identity, for both retries and separate deliveries. The delivery's own
    /// idempotency key is used where it is short enough; otherwise the topic, <c>sys.id</c>,
    /// <c>sys.version</c> and the key are hashed together. <see langword="null"/> for both
    /// version and key produces the same key as genuinely identical webhooks.
    /// </summary>
    internal static string DeliveryKey(string? idempotencyKey, string topic, string id, int? version)
    {
        // A usable key is returned as sent once trimmed; a blank key, or one over 200 characters,
        // is hashed with the rest instead.
        if (!string.IsNullOrWhiteSpace(idempotencyKey) && idempotencyKey.Trim().Length <= 200)
            return idempotencyKey.Trim();

        // A null version adds an empty segment, so "topic\nid\n\n" hashes the same for every
        // unversioned delivery of one resource without a key.
        var basis = topic + "\n" + id + "\n" + version?.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + (idempotencyKey ?? string.Empty);
        // The "h:" prefix keeps a hashed key apart from any literal key a delivery carries.
        return "h:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis))).ToLowerInvariant();
    }

    private static string? Text(JsonNode? node)
    {
        if (node is not JsonValue value
            || !value.TryGetValue<string>(out var text)
            || string.IsNullOrWhiteSpace(text)
            || text.TrimStart().StartsWith("{ /", StringComparison.Ordinal))
            return null;

        return text.Trim();
    }

    // The body is Contentful's own: keep what it named short rather than trusting it
    // not to grow a row unboundedly.
    private static string Short(string name) => name.Length > 40 ? name[..40] : name;
    /// <summary>
    /// Null passes through; only a string longer than the limit is cut, so an editor id of 300
    /// characters is stored as its first 128.
    /// </summary>
    private static string? Short(string? value, int length) => value is not null && value.Length > length ? value[..length] : value;
}

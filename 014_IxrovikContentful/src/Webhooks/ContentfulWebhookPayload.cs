using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Webhooks;

/// <summary>
/// The identity-only JSON body Contentful is told to send to Ixrovik's callback, and the shared contract the
/// transport's verifier parses: a Contentful webhook that asserts an entry's own fields would be a second,
/// unauthenticated surface that sets served content with no CDA read and no content transform.
/// The callback's reference is the entry <b>sys id</b>; resolution goes through the ordinary fetch path.
/// </summary>
public static class ContentfulWebhookPayload
{
    /// <summary>
    /// The template to paste into the webhook's payload editor, requesting the envelope's identity keys rather than
    /// its body - fields are never asserted over this path. Contentful's template resolver resolves pointer-shaped
    /// values (<c>/topic</c>, <c>/payload/sys/id</c>).
    /// </summary>
    public static JsonObject Template() => new()
    {
        ["topic"] = "{ /topic }",
        ["sys"] = new JsonObject
        {
            ["id"] = "{ /payload/sys/id }",
            ["type"] = "{ /payload/sys/type }",
            ["version"] = "{ /payload/sys/version }",
            ["space"] = "{ /payload/sys/space/sys/id }",
            ["environment"] = "{ /payload/sys/environment/sys/id }",
            ["contentType"] = "{ /payload/sys/contentType/sys/id }",
            ["updatedBy"] = "{ /payload/sys/updatedBy/sys/id }",
            ["deletedBy"] = "{ /payload/sys/deletedBy/sys/id }",
        },
    };

    /// <summary>The envelope's identity properties, named.</summary>
    public static IReadOnlyList<string> SysProperties { get; } =
        ["id", "type", "version", "space", "environment", "contentType", "updatedBy", "deletedBy"];

    /// <summary>
    /// The distinct topics Ixrovik's own managed subscription names: one topic per action rather than wildcards, so
    /// only entry, asset and content-type changes are delivered.
    /// </summary>
    public static IReadOnlyList<string> Topics { get; } =
    [
        "Entry.create", "Entry.save", "Entry.auto_save", "Entry.archive", "Entry.unarchive", "Entry.publish", "Entry.unpublish", "Entry.delete",
        "Asset.create", "Asset.save", "Asset.auto_save", "Asset.archive", "Asset.unarchive", "Asset.publish", "Asset.unpublish", "Asset.delete",
        "ContentType.publish", "ContentType.unpublish", "ContentType.delete",
    ];
}

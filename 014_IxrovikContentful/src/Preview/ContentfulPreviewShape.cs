using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Extensions.Preview;

namespace Ixrovik.Contentful.Preview;

/// <summary>
/// The body of one Person-Preview answer in the Contentful Delivery shape
/// (<c>GET /spaces/{space}/environments/{env}/{entries|assets|content_types|locales|}…</c>).
/// One function, one property family: entries, assets, content types, locales,
/// the space object, the connector's public error shape, and the collection
/// envelope. Every answer it builds is <c>application/vnd.contentful.delivery.v1+json</c>.
/// </summary>
internal static class ContentfulPreviewShape
{
    internal const string MediaType = "application/vnd.contentful.delivery.v1+json";

    public static JsonObject Link(string linkType, string id) =>
        new()
        {
            ["sys"] = new JsonObject
            {
                ["type"] = "Link",
                ["linkType"] = linkType,
                ["id"] = id
            }
        };

    private static JsonObject EnvironmentLink(string environment) =>
        new()
        {
            ["sys"] = new JsonObject
            {
                ["id"] = environment,
                ["type"] = "Link",
                ["linkType"] = "Environment"
            }
        };

    /// <summary>
    /// The <c>sys</c> of one answer: the CMA's own id / version / createdAt /
    /// updatedAt plus the requested space and environment. <c>revision</c> is the
    /// staging <c>sys.version</c>, so a preview answer is never a published one.
    /// </summary>
    private static JsonObject Sys(
        JsonObject cma,
        string type,
        string? spaceId,
        string environment,
        string? locale)
    {
        // A resource without a sys object still gets a sys, with an empty id, revision 0 and null
        // timestamps.
        var sys = cma["sys"] as JsonObject ?? new JsonObject();
        var result = new JsonObject
        {
            ["space"] = Link("Space", spaceId!),
            ["id"] = Text(sys, "id") ?? string.Empty,
            ["type"] = type,
            ["createdAt"] = Text(sys, "createdAt"),
            ["updatedAt"] = Text(sys, "updatedAt") ?? Text(sys, "createdAt"),
            ["environment"] = EnvironmentLink(environment),
            ["revision"] = sys["version"] is JsonValue version && version.TryGetValue<int>(out var number) ? number : 0
        };

        if (type == "Entry")
        {
            // An entry without a content type still gets a ContentType link, with an empty id.
            result["contentType"] = Link("ContentType", ContentTypeOf(cma) ?? string.Empty);
        }

        if (locale is not null)
        {
            result["locale"] = locale;
        }

        return result;
    }

    public static string? ContentTypeOf(JsonObject cma) =>
        (cma["sys"]?["contentType"]?["sys"]?["id"] as JsonValue)?.GetValue<string>();

    public static string? IdOf(JsonObject cma) =>
        (cma["sys"]?["id"] as JsonValue)?.GetValue<string>();

    /// <summary>A staged resource that is archived is not served (spec §4.6).</summary>
    public static bool IsArchived(JsonObject cma) =>
        cma["sys"] is JsonObject sys && (sys["archivedAt"] is JsonValue || sys["archivedVersion"] is JsonValue);

    /// <summary>
    /// One staged entry. With a locale, every localized field resolves with the
    /// CDA's fallback and omission rule; unknown-to-the-content-model fields
    /// pass through verbatim (never invented away); a field the content model
    /// deleted or omitted is dropped (spec §4.2).
    /// </summary>
    public static JsonObject Entry(JsonObject cma, ContentfulPreviewModel model, string? spaceId, string environment, string? locale)
    {
        var contentTypeId = ContentTypeOf(cma);
        var fields = new JsonObject();
        if (cma["fields"] is JsonObject byLocale)
        {
            foreach (var (fieldId, value) in byLocale)
            {
                // Only per-locale objects are shaped; a field whose value is not an object is
                // dropped.
                if (value is not JsonObject localized)
                {
                    continue;
                }

                var field = model.Field(contentTypeId, fieldId);
                if (field is { Omitted: true } or { Deleted: true })
                {
                    continue;
                }

                // A field absent from a known type is dropped, but a field of an unknown or
                // missing type passes through with every locale treated as localized.
                if (contentTypeId is not null && model.Types.ContainsKey(contentTypeId) && field is null)
                {
                    // The tables know the content type but not this field:
                    // unpublished / renamed — not guessed (spec §12.4).
                    continue;
                }

                // With no locale the whole per-locale map is kept; with a locale, a field that
                // resolves to null is omitted instead of written as null.
                var resolved = locale is null ? (JsonNode?)localized : model.Resolve(localized, field?.Localized ?? true, locale);
                if (resolved is not null)
                {
                    // The clone is needed because a node already parented in the source cannot be
                    // attached to a second JsonObject.
                    fields[fieldId] = resolved.DeepClone();
                }
            }
        }

        return new JsonObject
        {
            ["metadata"] = Metadata(cma),
            ["sys"] = Sys(cma, "Entry", spaceId, environment, locale),
            ["fields"] = fields
        };
    }

    /// <summary>
    /// One staged asset. <c>fields.file</c> holds its per-locale file objects;
    /// a requested single locale gets the resolved file object with the staging
    /// upload reference (host-local) removed (spec §4.3).
    /// </summary>
    public static JsonObject Asset(JsonObject cma, ContentfulPreviewModel model, string? spaceId, string environment, string? locale)
    {
        var fields = new JsonObject();
        if (cma["fields"] is JsonObject byLocale)
        {
            foreach (var (fieldId, value) in byLocale)
            {
                if (value is not JsonObject localized)
                {
                    continue;
                }

                // Asset fields always resolve as localized, since no content model is consulted
                // for assets.
                var resolved = locale is null
                    ? localized.DeepClone()
                    : model.Resolve(localized, true, locale)?.DeepClone();
                if (resolved is null)
                {
                    continue;
                }

                if (fieldId == "file")
                {
                    // Before resolving, file is a map of locale to file object; after resolving it
                    // is one file object, so the removal walks the map only when no locale was
                    // given.
                    resolved = WithoutUpload(resolved, byLocale: locale is null);
                }

                fields[fieldId] = resolved;
            }
        }

        return new JsonObject
        {
            ["metadata"] = Metadata(cma),
            ["sys"] = Sys(cma, "Asset", spaceId, environment, locale),
            ["fields"] = fields
        };
    }

    /// <summary>
    /// The staging upload reference is host-local (a portal URL); the bundle
    /// carries no upload bytes (spec §4.3).
    /// </summary>
    private static JsonNode? WithoutUpload(JsonNode? file, bool byLocale)
    {
        if (byLocale)
        {
            if (file is JsonObject byLocaleFile)
            {
                foreach (var (_, value) in byLocaleFile)
                {
                    if (value is JsonObject localized)
                    {
                        // These removals act on the clone made above, never on the staged
                        // resource.
                        localized.Remove("upload");
                        localized.Remove("uploadFrom");
                    }
                }

                return byLocaleFile;
            }

            return file;
        }

        if (file is JsonObject single)
        {
            single.Remove("upload");
            single.Remove("uploadFrom");
        }

        return file;
    }

    /// <summary>One staged content type, shaped by the management schema (chunk 3.1, spec §4.1).</summary>
    private static readonly string[] ContentTypeFieldKeys =
    {
        "id", "name", "type", "localized", "required", "validations",
        "disabled", "omitted", "linkType", "items"
    };

    public static JsonObject ContentType(JsonObject cma, string? spaceId, string environment)
    {
        var fields = new JsonArray();
        if (cma["fields"] is JsonArray byFields)
        {
            foreach (var node in byFields)
            {
                if (node is not JsonObject field)
                {
                    continue;
                }

                // Only a literal true drops a field; "deleted": "true" or a missing flag keeps it.
                if (field["deleted"] is JsonValue deleted && deleted.TryGetValue<bool>(out var isDeleted) && isDeleted)
                {
                    continue;
                }

                var shaped = new JsonObject();
                // Keys outside this list are not copied; absent keys are skipped instead of
                // written as null.
                foreach (var key in ContentTypeFieldKeys)
                {
                    var value = field[key];
                    if (value is not null)
                    {
                        shaped[key] = value.DeepClone();
                    }
                }

                fields.Add(shaped);
            }
        }

        var sys = Sys(cma, "ContentType", spaceId, environment, locale: null);

        return new JsonObject
        {
            ["sys"] = sys,
            ["displayField"] = cma["displayField"]?.DeepClone(),
            ["name"] = cma["name"]?.DeepClone(),
            ["description"] = cma["description"]?.DeepClone() ?? string.Empty,
            ["fields"] = fields
        };
    }

    /// <summary>
    /// One configured locale (spec §4.4).
    /// </summary>
    public static JsonObject Locale(JsonObject cma) =>
        new()
        {
            ["code"] = cma["code"]?.DeepClone() ?? (cma["sys"] as JsonObject)?["id"]?.DeepClone(),
            ["name"] = cma["name"]?.DeepClone(),
            ["default"] = cma["default"] is JsonValue value && value.TryGetValue<bool>(out var isDefault) && isDefault,
            ["fallbackCode"] = cma["fallbackCode"]?.DeepClone(),
            ["sys"] = new JsonObject
            {
                ["id"] = (cma["sys"] as JsonObject)?["id"]?.DeepClone() ?? cma["code"]?.DeepClone(),
                ["type"] = "Locale",
                ["version"] = (cma["sys"] as JsonObject)?["version"]?.DeepClone() ?? (JsonNode)1
            }
        };

    /// <summary>
    /// The space object (spec §4.5): identity and name from the CMA space,
    /// locales synthesized from the published `locale` resources.
    /// </summary>
    public static JsonObject Space(JsonObject cmaSpace, ContentfulPreviewModel model, IEnumerable<JsonObject> locales)
    {
        var localesArray = new JsonArray();
        foreach (var locale in locales)
        {
            // Space locales carry only these four keys; their sys is not copied.
            localesArray.Add(new JsonObject
            {
                ["code"] = locale["code"]?.DeepClone(),
                ["default"] = locale["default"] is JsonValue value && value.TryGetValue<bool>(out var isDefault) && isDefault,
                ["name"] = locale["name"]?.DeepClone(),
                ["fallbackCode"] = locale["fallbackCode"]?.DeepClone()
            });
        }

        return new JsonObject
        {
            ["sys"] = new JsonObject
            {
                ["type"] = "Space",
                ["id"] = IdOf(cmaSpace)
            },
            ["name"] = cmaSpace["name"]?.DeepClone(),
            ["locales"] = localesArray
        };
    }

    private static JsonObject Metadata(JsonObject cma)
    {
        var tags = new JsonArray();
        if (cma["metadata"]?["tags"] is JsonArray byTags)
        {
            foreach (var tag in byTags)
            {
                if (tag is not null)
                {
                    tags.Add(tag.DeepClone());
                }
            }
        }

        return new() { ["tags"] = tags };
    }

    /// <summary>
    /// A collection envelope over an already-serialized item array: the CDA
    /// <c>total</c> / <c>skip</c> / <c>limit</c> (spec §4.6).
    /// </summary>
    public static JsonObject Collection(
        int total,
        int skip,
        int limit,
        JsonArray items,
        IReadOnlyList<JsonObject>? includedEntries = null,
        IReadOnlyList<JsonObject>? includedAssets = null,
        IReadOnlyList<(string LinkType, string Id)>? unresolved = null)
    {
        var envelope = new JsonObject
        {
            ["sys"] = new JsonObject { ["type"] = "Array" },
            ["total"] = total,
            ["skip"] = skip,
            ["limit"] = limit,
            ["items"] = items
        };

        // Each unresolved link becomes a notResolvable error, and the errors key is only written
        // when there is at least one.
        if (unresolved is { Count: > 0 })
        {
            var errors = new JsonArray();
            foreach (var (linkType, id) in unresolved)
            {
                errors.Add(new JsonObject
                {
                    ["sys"] = new JsonObject { ["id"] = "notResolvable", ["type"] = "error" },
                    ["details"] = new JsonObject { ["type"] = "Link", ["linkType"] = linkType, ["id"] = id }
                });
            }

            envelope["errors"] = errors;
        }

        // includes is written only when it has entries or assets, and each array only when that
        // list is non-empty.
        if ((includedEntries is { Count: > 0 }) || (includedAssets is { Count: > 0 }))
        {
            var includes = new JsonObject();
            if (includedEntries is { Count: > 0 })
            {
                // The included nodes are attached directly, not cloned, so each must have no other
                // parent when this is called.
                includes["Entry"] = new JsonArray(Array.ConvertAll(includedEntries.ToArray(), entry => (JsonNode)entry));
            }

            if (includedAssets is { Count: > 0 })
            {
                includes["Asset"] = new JsonArray(Array.ConvertAll(includedAssets.ToArray(), asset => (JsonNode)asset));
            }

            envelope["includes"] = includes;
        }

        return envelope;
    }

    /// <summary>
    /// Enumerates the Link sys pairs anywhere inside a serialized resource.
    /// Relative links only (spec §4.5 — `?resolveExternal`).
    /// </summary>
    public static IEnumerable<(string LinkType, string Id)> LinksIn(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            // Only Entry and Asset links with a non-empty id count; other link types are descended
            // into like plain objects.
            if (obj["sys"] is JsonObject sys && Text(sys, "type") == "Link" && Text(sys, "linkType") is "Entry" or "Asset" &&
                Text(sys, "id") is { Length: > 0 } id)
            {
                yield return (Text(sys, "linkType")!, id);
                // A link's own children are not searched, so a link object yields exactly one
                // pair.
                yield break;
            }

            foreach (var (_, value) in obj)
            {
                foreach (var pair in LinksIn(value))
                {
                    yield return pair;
                }
            }

            yield break;
        }

        if (node is JsonArray array)
        {
            foreach (var value in array)
            {
                foreach (var pair in LinksIn(value))
                {
                    yield return pair;
                }
            }
        }
    }

    /// <summary>
    /// The one envelope under which an answer is serialized: the delivery media
    /// type, no matter where the answer was built (spec §5).
    /// </summary>
    public static PersonPreviewAnswer Answer(
        int status,
        JsonObject body,
        PersonPreviewRefusal? refusal = null,
        TimeSpan? retryAfter = null) =>
        new(status, MediaType, JsonSerializer.SerializeToUtf8Bytes(body), refusal, retryAfter);

    public static PersonPreviewAnswer NotFound(string type, string id, string? spaceId, string environment) =>
        Answer(404,
            new JsonObject
            {
                ["sys"] = new JsonObject { ["type"] = "Error", ["id"] = "NotFound" },
                ["message"] = "The resource could not be found.",
                ["details"] = new JsonObject
                {
                    ["type"] = type,
                    ["id"] = id,
                    ["environment"] = environment,
                    ["space"] = spaceId
                },
                ["requestId"] = RequestId()
            });

    /// <summary>
    /// The connector's own refusals in the CDA error shape; never an upstream
    /// failure body or a token (spec §12).
    /// </summary>
    public static PersonPreviewAnswer Error(
        int status,
        PersonPreviewRefusal refusal,
        TimeSpan? retryAfter = null) =>
        Answer(status,
            new JsonObject
            {
                ["sys"] = new JsonObject { ["type"] = "Error", ["id"] = ErrorId(status, refusal.Code) },
                ["message"] = refusal.Message,
                ["details"] = new JsonObject { ["ixrovik"] = refusal.Code },
                ["requestId"] = RequestId()
            },
            refusal,
            retryAfter);

    /// <summary>
    /// Both 400 and 413 map to BadRequest unless the code is one of the two query refusals, which
    /// map to InvalidQuery.
    /// </summary>
    private static string ErrorId(int status, string code) => status switch
    {
        400 when code is "preview-parameter-unsupported" or "preview-parameter-invalid" => "InvalidQuery",
        400 => "BadRequest",
        401 => "AccessTokenInvalid",
        403 => "AccessDenied",
        404 => "NotFound",
        405 => "MethodNotAllowed",
        413 => "BadRequest",
        429 => "RateLimitExceeded",
        _ => status >= 500 ? "ServerError" : "BadRequest"
    };

    /// <summary>
    /// Each call builds a new random id, so two answers never share a requestId.
    /// </summary>
    private static string RequestId() => "ixrovik-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Only string JSON values count as text; numbers, booleans, objects and arrays give null.
    /// </summary>
    private static string? Text(JsonObject source, string property) =>
        source[property] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}

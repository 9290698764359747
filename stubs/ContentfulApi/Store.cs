// Local stand-in for Contentful: the content it holds in memory. One space with one environment,
// its locales, content types, entries and assets, the API keys minted for it and the tokens its
// OAuth sign-in issued. Documents are rendered in the Management API's shape (versions, drafts) or
// the Delivery/Preview API's shape (revision, published or latest values).
using System.Globalization;
using System.Text.Json.Nodes;

namespace ContentfulApi;

sealed class Resource
{
    public required string Id;
    public required string Type; // "Entry" or "Asset"
    public string? ContentTypeId;
    public JsonObject Fields = new();
    public JsonObject? PublishedFields;
    public int Version = 1;
    public int? PublishedVersion;
    public int? ArchivedVersion;
    public int PublishedCounter;
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt = DateTimeOffset.UtcNow;
    public DateTimeOffset? PublishedAt;
}

sealed class ApiKey
{
    public required string Id;
    public required string Name;
    public required string SpaceId;
    public required string DeliveryToken;
    public required string PreviewId;
    public required string PreviewToken;
    public List<string> Environments = [];
}

sealed class Space
{
    public required string Id;
    public required string Name;
    public Dictionary<string, SpaceEnvironment> Environments = new(StringComparer.Ordinal);
}

sealed class SpaceEnvironment
{
    public required string Id;
    public List<JsonObject> Locales = [];
    public List<JsonObject> ContentTypes = [];
    public Dictionary<string, Resource> Entries = new(StringComparer.Ordinal);
    public Dictionary<string, Resource> Assets = new(StringComparer.Ordinal);

    public string DefaultLocale => Locales.First(l => (bool?)l["default"] == true)["code"]!.GetValue<string>();

    public JsonObject? ContentType(string id) => ContentTypes.FirstOrDefault(t => (string?)t["sys"]!["id"] == id);
}

sealed class Store
{
    public readonly object Gate = new();
    public readonly Dictionary<string, Space> Spaces = new(StringComparer.Ordinal);
    public readonly Dictionary<string, ApiKey> ApiKeys = new(StringComparer.Ordinal);
    /// <summary>Management tokens (personal access tokens and OAuth tokens) and the user they act for.</summary>
    public readonly Dictionary<string, string> ManagementTokens = new(StringComparer.Ordinal);
    /// <summary>Authorization codes not yet exchanged: client id and redirect URI they were given for.</summary>
    public readonly Dictionary<string, (string ClientId, string RedirectUri)> Codes = new(StringComparer.Ordinal);
    public readonly JsonObject User = new()
    {
        ["sys"] = new JsonObject { ["type"] = "User", ["id"] = "standin-user-1" },
        ["firstName"] = "Cora",
        ["lastName"] = "Fulton",
        ["email"] = "cora.fulton@example.com",
        ["activated"] = true,
        ["confirmed"] = true,
    };
    private long _counter;

    public string NewId(string prefix) => prefix + Interlocked.Increment(ref _counter).ToString("D4", CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The seeded space "standin-space" (environment "master", locales en-US and de-DE): a page
    /// type with a parent link, a home page with two child pages, one API key with known tokens and
    /// one personal management token.
    /// </summary>
    public static Store Seeded()
    {
        var store = new Store();
        var space = new Space { Id = "standin-space", Name = "Stand-in Space" };
        var master = new SpaceEnvironment { Id = "master" };
        space.Environments[master.Id] = master;
        store.Spaces[space.Id] = space;

        master.Locales.Add(Locale("en-US", "English (United States)", isDefault: true, fallback: null));
        master.Locales.Add(Locale("de-DE", "German (Germany)", isDefault: false, fallback: "en-US"));
        master.ContentTypes.Add(new JsonObject
        {
            ["sys"] = new JsonObject { ["type"] = "ContentType", ["id"] = "page", ["version"] = 2, ["publishedVersion"] = 1 },
            ["name"] = "Page",
            ["displayField"] = "title",
            ["description"] = "A page of the site.",
            ["fields"] = new JsonArray(
                Field("title", "Title", "Symbol", localized: true, required: true),
                Field("slug", "Slug", "Symbol", localized: false, required: true),
                Field("body", "Body", "Text", localized: true, required: false),
                Field("sortOrder", "Sort order", "Integer", localized: false, required: false),
                Field("parentPage", "Parent page", "Link", localized: false, required: false, linkType: "Entry")),
        });

        Page(master, "home", "Home", "home", "Welcome to the stand-in site.", 0, null);
        Page(master, "about", "About us", "about", "Who we are.", 1, "home");
        Page(master, "contact", "Contact", "contact", "How to reach us.", 2, "home");

        store.ApiKeys["standin-key"] = new ApiKey
        {
            Id = "standin-key", Name = "Seeded key", SpaceId = space.Id,
            DeliveryToken = "standin-delivery-token", PreviewId = "standin-preview-key",
            PreviewToken = "standin-preview-token", Environments = ["master"],
        };
        store.ManagementTokens["standin-management-token"] = "standin-user-1";
        return store;
    }

    private static JsonObject Locale(string code, string name, bool isDefault, string? fallback) => new()
    {
        ["sys"] = new JsonObject { ["type"] = "Locale", ["id"] = "locale-" + code, ["version"] = 1 },
        ["code"] = code,
        ["name"] = name,
        ["default"] = isDefault,
        ["fallbackCode"] = fallback,
        ["optional"] = !isDefault,
        ["contentDeliveryApi"] = true,
        ["contentManagementApi"] = true,
    };

    private static JsonObject Field(string id, string name, string type, bool localized, bool required, string? linkType = null)
    {
        var field = new JsonObject
        {
            ["id"] = id, ["name"] = name, ["type"] = type, ["localized"] = localized, ["required"] = required,
            ["validations"] = new JsonArray(), ["disabled"] = false, ["omitted"] = false,
        };
        if (linkType != null)
            field["linkType"] = linkType;
        return field;
    }

    private static void Page(SpaceEnvironment environment, string id, string title, string slug, string body, int order, string? parent)
    {
        var fields = new JsonObject
        {
            ["title"] = new JsonObject { ["en-US"] = title },
            ["slug"] = new JsonObject { ["en-US"] = slug },
            ["body"] = new JsonObject { ["en-US"] = body },
            ["sortOrder"] = new JsonObject { ["en-US"] = order },
        };
        if (parent != null)
            fields["parentPage"] = new JsonObject { ["en-US"] = Link("Entry", parent) };
        var created = DateTimeOffset.UtcNow.AddDays(-1).AddMinutes(order);
        environment.Entries[id] = new Resource
        {
            Id = id, Type = "Entry", ContentTypeId = "page", Fields = fields,
            PublishedFields = (JsonObject)fields.DeepClone(), Version = 2, PublishedVersion = 1, PublishedCounter = 1,
            CreatedAt = created, UpdatedAt = created, PublishedAt = created,
        };
    }

    public static JsonObject Link(string linkType, string id) =>
        new() { ["sys"] = new JsonObject { ["type"] = "Link", ["linkType"] = linkType, ["id"] = id } };

    /// <summary>The document as the Management API answers it: the draft values and every version number.</summary>
    public static JsonObject Management(Space space, SpaceEnvironment environment, Resource resource)
    {
        var sys = CommonSys(space, environment, resource);
        sys["version"] = resource.Version;
        sys["publishedCounter"] = resource.PublishedCounter;
        if (resource.PublishedVersion is { } published)
        {
            sys["publishedVersion"] = published;
            sys["publishedAt"] = Time(resource.PublishedAt!.Value);
            // firstPublishedAt always equals publishedAt here, whereas Contentful keeps the time
            // of the first publication after an entry is published again.
            sys["firstPublishedAt"] = Time(resource.PublishedAt!.Value);
        }
        if (resource.ArchivedVersion is { } archived)
            sys["archivedVersion"] = archived;
        // metadata.tags is always an empty array in this stub, while Contentful lists the tags
        // applied to the entry or asset.
        return new JsonObject { ["metadata"] = new JsonObject { ["tags"] = new JsonArray() }, ["sys"] = sys, ["fields"] = resource.Fields.DeepClone() };
    }

    /// <summary>
    /// The document as the Delivery API (published values) or the Preview API (latest values)
    /// answers it; <paramref name="locale"/> "*" keeps every locale, otherwise values are flattened
    /// to that locale with its fallback chain. Null when the delivery side has nothing to show.
    /// </summary>
    public static JsonObject? Delivery(Space space, SpaceEnvironment environment, Resource resource, bool preview, string? locale)
    {
        if (resource.ArchivedVersion != null)
            return null;
        var fields = preview ? resource.Fields : resource.PublishedFields;
        if (fields is null)
            return null;
        var sys = CommonSys(space, environment, resource);
        sys["revision"] = preview ? resource.Version : resource.PublishedCounter;
        JsonObject shown;
        if (locale == "*")
        {
            shown = (JsonObject)fields.DeepClone();
        }
        else
        {
            var code = string.IsNullOrEmpty(locale) ? environment.DefaultLocale : locale;
            sys["locale"] = code;
            shown = new JsonObject();
            foreach (var (name, values) in fields)
            {
                if (Localized(environment, values as JsonObject, code) is { } value)
                    shown[name] = value.DeepClone();
            }
        }
        return new JsonObject { ["metadata"] = new JsonObject { ["tags"] = new JsonArray() }, ["sys"] = sys, ["fields"] = shown };
    }

    /// <summary>A field's value in one locale, following the locales' fallback chain.</summary>
    public static JsonNode? Localized(SpaceEnvironment environment, JsonObject? values, string code)
    {
        for (string? current = code; current != null && values != null;)
        {
            if (values.TryGetPropertyValue(current, out var value) && value != null)
                return value;
            current = (string?)environment.Locales.FirstOrDefault(l => (string?)l["code"] == current)?["fallbackCode"];
        }
        return null;
    }

    private static JsonObject CommonSys(Space space, SpaceEnvironment environment, Resource resource)
    {
        // createdBy and updatedBy always link the seeded user, whichever token made the change,
        // while Contentful records the user who made each change.
        var sys = new JsonObject
        {
            ["space"] = Link("Space", space.Id),
            ["id"] = resource.Id,
            ["type"] = resource.Type,
            ["createdAt"] = Time(resource.CreatedAt),
            ["updatedAt"] = Time(resource.UpdatedAt),
            ["environment"] = Link("Environment", environment.Id),
            ["createdBy"] = Link("User", "standin-user-1"),
            ["updatedBy"] = Link("User", "standin-user-1"),
        };
        if (resource.ContentTypeId != null)
            sys["contentType"] = Link("ContentType", resource.ContentTypeId);
        return sys;
    }

    public static string Time(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}

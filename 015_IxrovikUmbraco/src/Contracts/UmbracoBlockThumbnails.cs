using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>One block type's thumbnail, which Umbraco stores in the data type's configuration
/// rather than in the page: who may set it, which data types hold it, its revision stamp, and the
/// configuration with it set or removed.</summary>
internal static class UmbracoBlockThumbnails
{
    /// <summary>The property editors that carry block types.</summary>
    public static IReadOnlyList<string> BlockEditors { get; } = ["Umbraco.BlockGrid", "Umbraco.BlockList", "Umbraco.RichText"];

    /// <summary>The refusal when a site has more data types of one block editor than are read.</summary>
    public static readonly string TooManyDataTypes =
        "This Umbraco site has more than " + MaxDataTypesPerEditor.ToString(CultureInfo.InvariantCulture) + " data types of one block editor; Ixrovik does not read them all to set a thumbnail. Nothing was changed.";

    /// <summary>How many data types of one block editor are read to set a thumbnail.</summary>
    public const int MaxDataTypesPerEditor = 100;

    /// <summary>The alias of the configuration value that holds the block types.</summary>
    private const string BlocksAlias = "blocks";

    /// <summary>The back-office section an account needs to change a thumbnail.</summary>
    public const string SettingsSection = "Umb.Section.Settings";

    /// <summary>The refusal for an account without the Settings section.</summary>
    public const string NoSettingsSection =
        "Your Umbraco account has no access to the Settings section, so it may not change a block type's thumbnail (Umbraco keeps it in the data type). Nothing was changed.";

    /// <summary>The prefix of a thumbnail revision; a token without it is not read as one.</summary>
    public const string RevisionPrefix = "umbt1.";

    private const string WebRoot = "/wwwroot";

    /// <summary>The extensions of a picture.</summary>
    private static readonly HashSet<string> Pictures = new(StringComparer.OrdinalIgnoreCase)
    { "jpg", "jpeg", "png", "gif", "webp", "svg", "bmp", "avif" };

    /// <summary>Why a thumbnail write records no undo.</summary>
    public const string UndoReason = "This bookkeeping write records no undo: a thumbnail set records none in any store.";

    /// <summary>Whether the account may set thumbnails: an administrator, or anyone granted the
    /// Settings section.</summary>
    public static bool MaySetThumbnails(UmbracoCurrentUser user) =>
        user.IsAdmin || user.AllowedSections.Contains(SettingsSection, StringComparer.Ordinal);

    /// <summary>Whether an extension, with or without its dot, is a picture.</summary>
    public static bool IsPicture(string? extension) =>
        extension is not null && Pictures.Contains(extension.TrimStart('.'));

    /// <summary>Every data type among <paramref name="dataTypes"/> that configures the element
    /// type, with the thumbnail it stores for it.</summary>
    public static IReadOnlyList<UmbracoThumbnailHolder> Holders(IEnumerable<UmbracoDataType> dataTypes, Guid elementType) =>
        dataTypes
            .Select(dataType => (dataType.Id, block: UmbracoBlockConfiguration.From(dataType).BlockType(elementType)))
            .Where(holder => holder.block is not null)
            .Select(holder => new UmbracoThumbnailHolder(holder.Id, holder.block!.Thumbnail))
            .ToArray();

    /// <summary>The first thumbnail any holder defines, or <c>null</c>.</summary>
    public static string? ThumbnailOf(IReadOnlyList<UmbracoThumbnailHolder> holders) =>
        holders.Select(h => h.Thumbnail).FirstOrDefault(t => t is not null);

    /// <summary>The revision of one block type's thumbnails: a hash over every holder's data type
    /// and thumbnail in data type order, followed by the element type.</summary>
    public static RevisionToken Revision(Guid elementType, IReadOnlyList<UmbracoThumbnailHolder> holders)
    {
        // Holders are sorted by data type id, so the same holders give the same revision in
        // whatever order the data types were listed. A null thumbnail adds nothing after the "=",
        // so a holder that has none still counts in the hash.
        var material = string.Join("\n", holders
            .OrderBy(h => h.DataTypeId)
            .Select(h => h.DataTypeId.ToString("D") + "=" + h.Thumbnail));
        // Only the first 16 hex digits, which is 64 bits of the SHA-256, are kept. That is enough
        // to tell revisions apart, and it keeps the token short.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)))[..16].ToLowerInvariant();
        // The element type goes last, after a dot, so TryRead can get it back with
        // LastIndexOf('.'). A Guid in "D" form has no dots in it.
        return RevisionToken.From($"{RevisionPrefix}{digest}.{elementType:D}");
    }

    /// <summary>Reads the element type out of a thumbnail revision; <c>false</c> for a foreign or
    /// malformed token.</summary>
    public static bool TryRead(RevisionToken token, out Guid elementType)
    {
        // The out value is set first, so every false return leaves it as Guid.Empty.
        elementType = Guid.Empty;
        var value = token?.Value;
        if (value is null || !value.StartsWith(RevisionPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The dot has to come after the prefix. For a plain "umbt1." the prefix's own dot is the
        // last dot, so no element type is read.
        var dot = value.LastIndexOf('.');
        // An empty Guid is refused even when it parses, so a token never names "no element type".
        return dot > RevisionPrefix.Length && Guid.TryParseExact(value[(dot + 1)..], "D", out elementType) && elementType != Guid.Empty;
    }

    /// <summary>The stored path of a medium: a rooted path gets the web root in front of it; any
    /// other source, including a protocol-relative one, is returned trimmed.</summary>
    public static string PathOf(string mediumSource)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediumSource);
        var source = mediumSource.Trim();
        // A protocol-relative source such as "//host/pic.png" also starts with '/', but it points
        // to another host, so it must not get the web root in front.
        if (!source.StartsWith('/') || source.StartsWith("//", StringComparison.Ordinal))
        {
            return source;
        }

        // "/media/a.png" becomes "/wwwroot/media/a.png", which is the form AddressOf removes
        // again.
        return WebRoot + source;
    }

    /// <summary>The absolute address of a thumbnail: an http or https address is kept as it is;
    /// anything else, with a leading <c>~</c> or web root removed, is resolved against
    /// <paramref name="baseUri"/>.</summary>
    public static string AddressOf(Uri baseUri, string thumbnail)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        ArgumentException.ThrowIfNullOrWhiteSpace(thumbnail);
        var source = thumbnail.Trim();
        if (source.StartsWith("~/", StringComparison.Ordinal))
        {
            // Only the "~" is dropped, so "~/media/a.png" becomes "/media/a.png" and is resolved
            // from the site root.
            source = source[1..];
        }

        // The web root is only stripped when a slash follows it, so a path such as "/wwwrootx"
        // keeps its own name.
        if (source.StartsWith(WebRoot + "/", StringComparison.OrdinalIgnoreCase))
        {
            source = source[WebRoot.Length..];
        }

        // Any other absolute scheme, such as file or data, is treated like a relative path and
        // resolved against baseUri, so only http and https addresses pass out unchanged.
        if (!Uri.TryCreate(source, UriKind.Absolute, out var external)
            || external.Scheme is not ("http" or "https"))
        {
            return new Uri(baseUri, source).AbsoluteUri;
        }

        return external.AbsoluteUri;
    }

    /// <summary>The data type with the one block type's thumbnail set — or removed when
    /// <paramref name="thumbnail"/> is null. Every other value and block type comes back as
    /// stored.</summary>
    public static UmbracoDataType WithThumbnail(UmbracoDataType dataType, Guid elementType, string? thumbnail)
    {
        ArgumentNullException.ThrowIfNull(dataType);
        return dataType with
        {
            Values = dataType.Values.Select(value =>
            {
                // Only the "blocks" value is rewritten, and only when it holds an array. Every
                // other value is returned as the same element.
                if (!string.Equals(value.Alias, BlocksAlias, StringComparison.Ordinal)
                    || value.Value.ValueKind != System.Text.Json.JsonValueKind.Array)
                {
                    return value;
                }

                // A JsonElement is read-only, so the array is parsed again into a mutable node
                // tree before it is edited.
                var blocks = JsonNode.Parse(value.Value.GetRawText())!.AsArray();
                foreach (var element in blocks.OfType<JsonObject>())
                {
                    // Every block type whose key parses to the element type is changed, not just
                    // the first one. A key that is missing or is not a string is left alone.
                    if (element["contentElementTypeKey"] is JsonValue keyValue
                        && keyValue.TryGetValue<string>(out var key)
                        && Guid.TryParse(key, out var holder)
                        && holder == elementType)
                    {
                        // Removing the property, instead of writing null, clears the thumbnail.
                        if (thumbnail is null) { element.Remove("thumbnail"); }
                        else { element["thumbnail"] = thumbnail; }
                    }
                }

                // The JsonDocument is disposed when this lambda returns, so the root element is
                // cloned to keep the value usable afterwards.
                using var document = JsonDocument.Parse(blocks.ToJsonString());
                return value with { Value = document.RootElement.Clone() };
            }).ToArray(),
        };
    }
}

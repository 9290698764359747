using System.Xml.Linq;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Media;

namespace Ixrovik.Contentful.Mapping;

/// <summary>
/// The Contentful provider's <see cref="IMediaFieldCodecExtension"/>: how an image field
/// serializes a reference to a media medium.
/// </summary>
internal sealed class ContentfulMediaValueCodec : IMediaFieldCodecExtension
{
    /// <summary>The shared stateless instance.</summary>
    internal static readonly ContentfulMediaValueCodec Instance = new();

    private ContentfulMediaValueCodec()
    {
    }

    /// <summary>
    /// Type key "image" in any case is Single; every other key, including null, is Structured.
    /// </summary>
    public MediaFieldShape ShapeOf(MediaFieldFacts field)
    {
        ArgumentNullException.ThrowIfNull(field);
        return string.Equals(field.TypeKey, "image", StringComparison.OrdinalIgnoreCase)
            ? MediaFieldShape.Medium
            : MediaFieldShape.None;
    }

    public IReadOnlyList<MediaFieldMedium> MediaOf(MediaFieldFacts field, string? value)
    {
        ArgumentNullException.ThrowIfNull(field);
        // A Structured field with a non-null type key yields nothing; a null type key falls
        // through and is read like an image value.
        if (string.IsNullOrWhiteSpace(value) || (ShapeOf(field) == MediaFieldShape.None && field.TypeKey is not null))
        {
            return [];
        }
        var medium = MediumOf(value);
        // The returned medium string is whatever MediumOf produced, so it can be a GUID, a
        // formatted asset id or a raw media id.
        return medium is null ? [] : [new MediaFieldMedium(medium, MediaFieldMediumKind.Image)];
    }

    public string? ValueFor(MediaFieldFacts field, string? currentValue, Guid? medium, string? altText, string? renditionName)
    {
        if (ShapeOf(field) != MediaFieldShape.Medium)
        {
            return null;
        }
        // A supplied medium always wins over the current value; alt text and rendition name are
        // not written.
        if (medium is { } target)
        {
            return FieldMapper.ImageWireValue(target);
        }
        // Structural no-op: alt text with no medium, or an unrecoverable current value, changes
        // nothing. The fail-loud path is FormatRefusal's.
        return currentValue is not null && MediumOf(currentValue) is { } currentMedium
               && Guid.TryParse(currentMedium, out var preserved)
            ? FieldMapper.ImageWireValue(preserved)
            : null;
    }

    public string? FormatRefusal(MediaFieldFacts field, string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || ShapeOf(field) != MediaFieldShape.Medium)
        {
            return null;
        }
        // Only an <image> element is accepted; anything else is refused naming the required form.
        if (!value.TrimStart().StartsWith('<') || !IsImageElement(value))
        {
            return $"Field '{field.Name}' is an image field and only accepts an <image mediaid=\"{{GUID}}\" /> element naming one asset of this space. To set or change the image use a media tool instead of edit-fields; writing plain text here would destroy the existing asset link.";
        }
        return null;
    }

    /// <summary>
    /// The medium an image reference value names: a bare GUID, a JSON asset link, or the media id
    /// of an <c>image</c> element.
    /// </summary>
    private static string? MediumOf(string value)
    {
        var trimmed = value.Trim();
        // A bare GUID is returned in its trimmed text form, unchanged.
        if (Guid.TryParse(trimmed, out _))
        {
            return trimmed;
        }
        // Malformed JSON returns null instead of throwing.
        if (trimmed.StartsWith('{'))
        {
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(trimmed);
                return CanonicalFieldMapper.AssetSysId(document.RootElement) is { } sysId
                    ? ContentfulIds.Format(ContentfulIds.Asset(sysId))
                    : null;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }
        // Anything that is neither a GUID nor JSON is handed to the image element reader; a blank
        // result means no medium.
        var mediaId = FieldMapper.ImageWireMediaId(trimmed);
        return string.IsNullOrWhiteSpace(mediaId) ? null : mediaId;
    }

    private static bool IsImageElement(string value)
    {
        try
        {
            // Only the local name is compared, case-insensitively, so a namespaced or upper-case
            // image element passes; attributes are not checked here.
            return string.Equals(XElement.Parse(value).Name.LocalName, "image", StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
    }
}

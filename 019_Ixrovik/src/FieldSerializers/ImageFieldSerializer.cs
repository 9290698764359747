/*
 * Writes an image field as JSON in one of three shapes. When the field resolves a media item, it
 * writes an object with src, alt and idPath. When it does not, it writes a src/alt object read
 * from the raw XML value. When neither gives a source, it writes an empty string. Parse errors are
 * logged at debug level through a trace log taken from the service locator, and they also produce
 * an empty string, so exactly one value is always written.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;

using Sitecore.DependencyInjection;

namespace Ixrovik.FieldSerializers;

using Sitecore.Sites;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Resources.Media;
using System;
using Sitecore.Links.UrlBuilders;
using System.Xml;
using System.Xml.Linq;

public class ImageFieldSerializer : FieldSerializerBase
{
    /// <summary>
    /// The trace log is resolved on each call rather than stored, so it is fetched only when a
    /// parse error needs logging.
    /// </summary>
    private static ITraceLog GetTraceLog() => ServiceLocator.ServiceProvider.GetRequiredService<ITraceLog>();

    public override void Serialize(Field field, SiteContext site, Utf8JsonWriter writer,
        ItemSerializationContext serializationContext, string value)
    {
        var imageField = new ImageField(field);

        // The media-item path builds an absolute URL for the current site; alt comes from the
        // image field, not from the media item.
        if (imageField.MediaItem != null)
        {
            writer.WriteStartObject();
            
            var mediaItem = (MediaItem)imageField.MediaItem;
            var mediaUrlBuilderOptions = new MediaUrlBuilderOptions
            {
                Site = site.SiteInfo,
                AlwaysIncludeServerUrl = true
            };
            var mediaUrl = MediaManager.GetMediaUrl(mediaItem, mediaUrlBuilderOptions);
            writer.WriteString("src", mediaUrl);
            writer.WriteString("alt", imageField.Alt);
            writer.WriteString("idPath", imageField.MediaItem.Paths.LongID);

            writer.WriteEndObject();
            return;
        }

        // A whitespace-only value is treated like an empty one and written as an empty string, not
        // null.
        if (string.IsNullOrWhiteSpace(imageField.Value))
        {
            writer.WriteStringValue("");
            return;
        }

        try
        {
            // The raw value must parse as a single XML element, whose src and alt attributes are
            // read directly. The element name is not checked, and a missing alt is written as JSON
            // null.
            var html = XElement.Parse(imageField.Value);

            var src = html.Attribute("src")?.Value;
            var alt = html.Attribute("alt")?.Value;

            // An element without a src attribute gives an empty string, even when alt is present.
            if (!string.IsNullOrEmpty(src))
            {
                writer.WriteStartObject();
                writer.WriteString("src", src);
                writer.WriteString("alt", alt);
                writer.WriteEndObject();
                return;
            }

            writer.WriteStringValue("");
            return;
        }
        catch (XmlException ex)
        {
            GetTraceLog().Debug<ImageFieldSerializer>($"Failed to parse Field {field.ID}: {ex.Message}");
            writer.WriteStringValue("");
        }
        catch (Exception ex)
        {
            GetTraceLog().Debug<ImageFieldSerializer>($"Failed to parse Field {field.ID}: {ex.Message}");
            writer.WriteStringValue("");
        }
    }

    public override IEnumerable<string> GetFieldTypes()
    {
        yield return "image";
    }
}

/*
 * Writes an attachment field as JSON: either an object with src, fileName, extension, mimeType and
 * idPath, or null. The media item is resolved in up to three steps: first through FileField, then
 * by parsing the raw value as an item ID and wrapping the item found in the field's database, and
 * last by wrapping the field's own item. Errors in the last two wrapping attempts are swallowed so
 * the next step can run. The URL is built with the server URL included and with the field's
 * database, so src is absolute.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.FieldSerializers;

using Sitecore.Sites;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Resources.Media;
using Sitecore.Links.UrlBuilders;
using Sitecore.Data.Items;

public class AttachmentFieldSerializer : FieldSerializerBase
{
    public override void Serialize(Field field, SiteContext site, Utf8JsonWriter writer,
        ItemSerializationContext serializationContext, string value)
    {
        // An empty or null raw value goes straight to JSON null, without any media lookup.
        if (string.IsNullOrEmpty(value))
        {
            writer.WriteNullValue();
            return;
        }

        MediaItem mediaItem = null;
        var fileField = new FileField(field, value);
        mediaItem = (MediaItem)fileField?.MediaItem;

        // This fallback runs only when FileField resolved nothing and the raw value parses as a
        // bare item ID.
        if (mediaItem == null && ID.TryParse(value, out var mediaItemId))
        {
            var item = field.Database.GetItem(mediaItemId);
            if (item != null)
            {
                try
                {
                    // Create MediaItem directly
                    mediaItem = new MediaItem(item);
                }
                catch
                {
                    // Swallow exception/error if creation fails (e.g. wrong template)
                }
            }
        }

        // The last fallback treats the field's owning item as the media item. If that throws,
        // mediaItem stays null and the method writes null at the end.
        if (mediaItem == null)
        {
            try
            {
                mediaItem = new MediaItem(field.Item);
            }
            catch { }
        }

        if (mediaItem != null)
        {
            var mediaUrlBuilderOptions = new MediaUrlBuilderOptions
            {
                Site = site?.SiteInfo,
                AlwaysIncludeServerUrl = true,
                Database = field.Database
            };
            var mediaUrl = MediaManager.GetMediaUrl(mediaItem, mediaUrlBuilderOptions);

            // An empty URL falls through to the null written at the end, so callers get either a
            // full object or null, never a partial object.
            if (!string.IsNullOrEmpty(mediaUrl))
            {
                writer.WriteStartObject();
                writer.WriteString("src", mediaUrl);
                writer.WriteString("fileName", mediaItem.DisplayName);
                writer.WriteString("extension", mediaItem.Extension);
                writer.WriteString("mimeType", mediaItem.MimeType);
                writer.WriteString("idPath", mediaItem.InnerItem.Paths.LongID);
                writer.WriteEndObject();
                return;
            }
        }

        writer.WriteNullValue();
    }

    public override IEnumerable<string> GetFieldTypes()
    {
        yield return "attachment";
    }
}

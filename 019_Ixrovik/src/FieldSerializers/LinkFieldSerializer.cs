/*
 * Writes link-type fields (general link, enhanced internal link, droplink, droptree) as a JSON
 * object with url, type, target, target item details and queryString. The URL comes from
 * GetLinkFieldUrlImpl. That method tries, in order, a reference target for values starting with
 * '{', an internal link through LinkManager, a media link through MediaManager, and finally the
 * stored URL. The target item ID comes from the LinkField's target or, failing that, from
 * GetReferenceTargetId, and it is looked up again in the field's database before its details are
 * written.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.FieldSerializers;

using Sitecore.Sites;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Links;
using Sitecore.Links.UrlBuilders;
using Sitecore.Resources.Media;

public class LinkFieldSerializer : FieldSerializerBase
{
    public override void Serialize(Field field, SiteContext site, Utf8JsonWriter writer,
        ItemSerializationContext serializationContext, string value)
    {
        var url = GetUrl(field, value);
        writer.WriteStartObject();

        // A null url, such as for an empty field, is written as JSON null.
        writer.WriteString("url", url);
        // Sitecore Link Field Types: general link, enhanced internal link, droplink, droptree
        var linkField = (LinkField)field;
        writer.WriteString("type", linkField.LinkType);
        writer.WriteString("target", linkField.Target);

        // The fallback covers raw values stored as a bare ID. The three target properties appear
        // only if the ID resolves to an item in the field's database.
        var targetItemId = linkField.TargetItem?.ID ?? GetReferenceTargetId(field);
        if (targetItemId != null)
        {
            var targetItem = field.Database.GetItem(targetItemId);
            if (targetItem != null)
            {
                writer.WriteString("targetItemName", targetItem.Name);
                writer.WriteString("targetItemId", targetItemId.Guid.ToString());
                writer.WriteString("targetItemLongId", targetItem.Paths.LongID);
            }
        }

        writer.WriteString("queryString", linkField.QueryString);

        writer.WriteEndObject();
    }

    internal static Sitecore.Data.ID? GetReferenceTargetId(Field field)
    {
        if (field == null) return null;

        // A value starting with '{' is taken as a bare ID. An unparsable one returns null without
        // trying the reference or link views.
        if (field.Value.StartsWith("{"))
        {
            return Sitecore.Data.ID.TryParse(field.Value, out var parsed) ? parsed : null;
        }

        var referenceField = new ReferenceField(field);
        var id = referenceField.TargetID;

        // A null ID from the reference view falls through to the link view, which supplies an ID
        // only for internal or media links.
        if (id != null && !id.IsNull) return id;

        var linkField = (LinkField)field;
        if (linkField.IsInternal || linkField.IsMediaLink)
            return linkField.TargetID;

        return null;
    }

    private static string? GetUrl(Field field, string value)
    {
        return GetLinkFieldUrlImpl(field, LinkManager.GetDefaultUrlBuilderOptions(), value);
    }

    private static string? GetLinkFieldUrlImpl(Field field, ItemUrlBuilderOptions urlOptions, string value)
    {
        if (field == null)
            throw new System.ArgumentNullException("field");
        // An empty stored value gives a null url.
        if (field.Value == "")
            return null;

        var linkField = new LinkField(field, value);
        // Only bare-ID values get a reference lookup; any other value goes straight to the
        // LinkField checks.
        var targetItem = field.Value.StartsWith("{") ? GetReferenceTargetItem(field) : null;

        if (targetItem != null || linkField.IsInternal)
        {
            // An internal link without a target ID gives a null url, and so does one whose target
            // item no longer resolves.
            if (targetItem == null && linkField.TargetID.IsNull)
                return null;
            if (targetItem == null)
                targetItem = linkField.TargetItem;
            if (targetItem == null)
                return null;

            var url = LinkManager.GetItemUrl(targetItem, urlOptions);
            return url;
        }

        // Media links are resolved through MediaManager with its default options, so the URL
        // options passed in are not applied to them.
        if (linkField.LinkType == "media")
        {
            return MediaManager.GetMediaUrl((MediaItem)linkField.TargetItem);
        }

        // External and other link types return the URL stored in the field.
        return linkField.Url;
    }

    /// <summary>
    /// Resolves the item referenced by a general link droplink/droptree reference field.
    /// </summary>
    public static Item? GetReferenceTargetItem(Field field)
    {
        var referenceField = (ReferenceField)field;
        if (field == null) return null;

        var item = referenceField.TargetItem;
        // When the reference view finds nothing, a bare-ID value gives null, while any other value
        // gets one more try through the internal or media link target.
        if (item == null)
        {
            if (field.Value.StartsWith("{")) return null;

            var linkField = (LinkField)field;
            if (linkField.IsInternal || linkField.IsMediaLink)
                item = linkField.TargetItem;
            if (item == null)
                return null;
        }

        return item;
    }

    public override IEnumerable<string> GetFieldTypes()
    {
        yield return "general link";
        yield return "enhanced internal link";
        yield return "droplink";
        yield return "droptree";
    }
}

using System.Text;

namespace Ixrovik.Umbraco.Codecs.RichText;

internal sealed partial class RtParser
{
    /// <summary>
    /// Reads a canonical placeholder back: the element <see cref="RtSpelling"/> writes for an
    /// image, block, embed or anchor, with its kind, optional target and label, and the stored
    /// markup as base64 in its payload. Its element name must be the one its category is written
    /// with, it carries only the placeholder attributes and it is empty; anything else was not
    /// written by the codec and is refused as forged.
    /// </summary>
    private RtPlaceholder ReadPlaceholderElement(StartTag tag, RtModel model, string where, bool insideLink)
    {
        var kind = tag.Get(UmbracoRichTextNodeSet.EmbedKindAttribute);
        if (string.IsNullOrEmpty(kind))
        {
            throw Refuse(UmbracoRichTextRefusalKind.ForgedPlaceholder, $"a placeholder '<{tag.Name}>' without its kind");
        }
        var category = tag.Name == "span" ? RtCategory.Phrasing : RtCategory.Block;
        if (UmbracoRichTextNodeSet.PlaceholderTag(category) != tag.Name)
        {
            throw Refuse(UmbracoRichTextRefusalKind.ForgedPlaceholder, $"a placeholder written as '<{tag.Name}>'");
        }
        RequirePosition(model, category, where, "a placeholder");
        foreach (var attribute in tag.Attributes)
        {
            if (attribute.Name is not (UmbracoRichTextNodeSet.EmbedKindAttribute or UmbracoRichTextNodeSet.EmbedTargetAttribute
                or UmbracoRichTextNodeSet.EmbedLabelAttribute or UmbracoRichTextNodeSet.EmbedPayloadAttribute))
            {
                throw Refuse(UmbracoRichTextRefusalKind.ForgedPlaceholder, $"the attribute '{attribute.Name}' on a placeholder");
            }
        }

        string markup;
        try
        {
            markup = new UTF8Encoding(false, true).GetString(
                Convert.FromBase64String(tag.Get(UmbracoRichTextNodeSet.EmbedPayloadAttribute) ?? ""));
        }
        catch (Exception e) when (e is FormatException or DecoderFallbackException)
        {
            throw Refuse(UmbracoRichTextRefusalKind.ForgedPlaceholder, "a placeholder whose stored markup does not read back");
        }
        if (markup.Length == 0)
        {
            throw Refuse(UmbracoRichTextRefusalKind.ForgedPlaceholder, "a placeholder without its stored markup");
        }
        if (tag.SelfClosing)
        {
            throw Refuse(UmbracoRichTextRefusalKind.Malformed, "a self-closing '<" + tag.Name + " />'");
        }
        ReadEndTag(tag.Name);
        return new RtPlaceholder(kind, category, markup,
            tag.Get(UmbracoRichTextNodeSet.EmbedTargetAttribute), tag.Get(UmbracoRichTextNodeSet.EmbedLabelAttribute));
    }
}

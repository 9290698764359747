using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixrovik.Umbraco.Codecs.RichText;

/// <summary>
/// Deterministic serialization of a Umbraco rich text fragment's nodes, in two forms.
///
/// `Canonical` renders the editable form: attributes in their order, entities escaped, placeholders
/// as the editor's embed elements carrying their stored markup in base64.
///
/// `Stored` replays the nodes against the stored preimage: each node is aligned to its stored
/// counterpart, a text segment keeps a raw non-breaking space wherever the stored text held one at
/// the same position, a placeholder is written as its stored markup, and a link whose identity the
/// stored markup recorded takes that recorded start tag.
/// </summary>
internal static class RtSpelling
{
  /// <summary>The NBSP the editor holds in place of a space.</summary>
  private const char NonBreakingSpace = '\u00A0';

  /// <summary>
  /// An element's attribute list without the editor's no-ops: a <c>target="_self"</c> and an empty
  /// <c>data-querystring</c>, neither of which describes the document.
  /// </summary>
  public static List<RtAttribute> WithoutEditorNoOps(IEnumerable<RtAttribute> attributes) =>
    attributes.Where(a => !(a.Name == "target" && a.Value == "_self") &&
      !(a.Name == "data-querystring" && a.Value.Length == 0)).ToList();

  /// <summary>
  /// An element's identity for counterpart matching: its attributes without the editor's no-ops,
  /// ordered by name, each contributing its name AND value.
  /// </summary>
  public static string LinkKey(IEnumerable<RtAttribute> canonicalAttributes) =>
    // '\u0001' between pairs and '\u0002' between a name and its value.
    string.Join('\u0001', WithoutEditorNoOps(canonicalAttributes).OrderBy(a => a.Name, StringComparer.Ordinal)
      .Select(a => $"{a.Name}\u0002{a.Value}"));

  public static string Canonical(IEnumerable<RtNode> nodes)
  {
    var builder = new StringBuilder();
    foreach (var node in nodes)
    {
      WriteCanonical(node, builder);
    }

    return builder.ToString();
  }

  /// <summary>
  /// The stored serialization of this fragment: the nodes replayed against the preimage's nodes,
  /// with the preimage's recorded link spellings available to the links that match them.
  /// </summary>
  public static string Stored(IReadOnlyList<RtNode> nodes, RtPreimage preimage)
  {
    var builder = new StringBuilder();
    // The spellings are collected once here and shared through the whole recursion, so a tag taken
    // in one subtree is no longer available to another.
    WriteStoredChildren(nodes, preimage.Nodes, builder, preimage.TakeLinkSpellings());
    return builder.ToString();
  }

  public static string Canonical(RtNode node)
  {
    var builder = new StringBuilder();
    WriteCanonical(node, builder);
    return builder.ToString();
  }

  private static void WriteCanonical(RtNode node, StringBuilder builder)
  {
    switch (node)
    {
      // A gap contributes nothing to the editable form, so only the stored form keeps inter-node
      // spacing.
      case RtGap:
        return;
      case RtText { Value: var value }:
        builder.Append(EscapeText(value));
        return;
      case RtPlaceholder { Category: var category, Kind: var kind, Target: var target,
                           Label: var label, Markup: var markup }:
        var tag = UmbracoRichTextNodeSet.PlaceholderTag(category);
        builder.Append('<').Append(tag);
        Attribute(builder, UmbracoRichTextNodeSet.EmbedKindAttribute, kind);
        if (target != null)
        {
          Attribute(builder, UmbracoRichTextNodeSet.EmbedTargetAttribute, target);
        }

        if (label != null)
        {
          Attribute(builder, UmbracoRichTextNodeSet.EmbedLabelAttribute, label);
        }

        // The payload is UTF-8 then base64, so any markup survives inside a double-quoted
        // attribute untouched.
        Attribute(builder, UmbracoRichTextNodeSet.EmbedPayloadAttribute,
          Convert.ToBase64String(Encoding.UTF8.GetBytes(markup)));
        builder.Append("></").Append(tag).Append('>');
        return;
      case RtElement { Kind: var kind, Attributes: var attributes, Children: var children }:
        builder.Append('<').Append(kind.Name);
        foreach (var attribute in attributes)
        {
          Attribute(builder, attribute.Name, attribute.Value);
        }

        builder.Append('>');
        // Void kinds get a start tag only; writing a closing tag for br, hr or col would not match
        // the stored markup.
        if (kind.Model != RtModel.Void)
        {
          foreach (var child in children)
          {
            WriteCanonical(child, builder);
          }

          builder.Append("</").Append(kind.Name).Append('>');
        }
        return;
    }
  }

  private static void WriteStoredChildren(IReadOnlyList<RtNode> nodes, IReadOnlyList<RtNode> stored,
    StringBuilder builder, RtLinkSpellings spellings)
  {
    var layout = RtStoredLayout.Of(stored);
    var alignment = layout.Align(nodes);
    var gaps = layout.SlotGaps(alignment);
    // The loop runs once past the last node so the gap after the final node is still written; gaps
    // therefore holds nodes.Count + 1 entries.
    for (var i = 0; i <= nodes.Count; i++)
    {
      builder.Append(gaps[i]);
      if (i < nodes.Count)
      {
        var node = nodes[i];
        // An unaligned node has no counterpart and is spelled as if newly written.
        var counterpart = alignment[i] is { } index ? layout.Children[index] : null;
        WriteStored(node, counterpart, builder, spellings);
      }
    }
  }

  /// <summary>
  /// One node in its stored spelling, replayed against its aligned stored counterpart, if any.
  /// </summary>
  private static void WriteStored(RtNode node, RtNode? counterpart, StringBuilder builder,
    RtLinkSpellings spellings)
  {
    switch (node)
    {
      case RtText { Value: var value }:
        builder.Append(EscapeText(value, counterpart as RtText));
        return;
      case RtPlaceholder { Markup: var markup }:
        builder.Append(markup);
        return;
      // A link whose identity the stored markup recorded takes the recorded start tag's bytes; any
      // other link gets a freshly rendered start tag.
      case RtElement element:
        if (element.Link is { } link)
        {
          // The recorded tag is spent on use, so links with the same key consume the stored tags
          // in document order and any beyond the recorded count get a fresh tag.
          builder.Append(spellings.Take(LinkKey(element.Attributes)) ?? FreshLinkStartTag(element, link));
        }
        else
        {
          builder.Append('<').Append(element.Kind.Name);
          foreach (var attribute in element.Attributes)
          {
            Attribute(builder, attribute.Name, attribute.Value);
          }

          builder.Append('>');
        }

        if (element.Kind.Model != RtModel.Void)
        {
          // A missing or non-element counterpart passes null as the stored children, so nested
          // content is written with no stored alignment to draw on.
          WriteStoredChildren(element.Children, (counterpart as RtElement)?.Children, builder, spellings);
          builder.Append("</").Append(element.Kind.Name).Append('>');
        }
        return;
    }
  }

  /// <summary>
  /// The start tag of a link the stored spelling has no bytes for: the editor's attributes without
  /// its no-ops, with the href rebuilt from the link target, then a <c>data-anchor</c> for a
  /// non-external link with a suffix, and finally the link's <c>type</c>.
  /// </summary>
  private static string FreshLinkStartTag(RtElement element, RtLink link)
  {
    var builder = new StringBuilder("<a");
    // The format D gives the hyphenated 36-character key form; the suffix follows the closing
    // brace unchanged.
    string href = link.Kind == RtLinkKind.External ? link.ExternalHref : $"/{{localLink:{link.Key:D}}}{link.Suffix}";
    foreach (var attribute in WithoutEditorNoOps(element.Attributes))
    {
      Attribute(builder, attribute.Name, attribute.Name == "href" ? href : attribute.Value);
    }

    // Only document and media links carry the suffix as data-anchor; an external href already
    // holds its suffix.
    if (link.Kind != RtLinkKind.External && link.Suffix.Length > 0)
    {
      Attribute(builder, "data-anchor", link.Suffix);
    }

    Attribute(builder, "type", link.Kind == RtLinkKind.Document ? "document" :
      link.Kind == RtLinkKind.Media ? "media" : "external");
    return builder.Append('>').ToString();
  }

  private static void Attribute(StringBuilder builder, string name, string value) =>
    builder.Append(' ').Append(name).Append("=\"").Append(EscapeAttribute(value)).Append('"');

  /// <summary>
  /// Editor-held text spelled for the store: entities escaped, and each NBSP spelled
  /// <c>&amp;nbsp;</c> unless the stored text segment held a raw NBSP at the same position (within the
  /// longest common editor/stored prefix, or counted from the end within the longest common suffix),
  /// in which case it stays the raw NBSP.
  /// </summary>
  internal static string EscapeText(string value) => EscapeText(value, null);

  private static string EscapeText(string value, RtText? stored)
  {
    var rawSpaces = stored?.RawNonBreakingSpaces;
    var prefix = 0;
    var suffix = 0;
    // Without a stored segment carrying raw-space positions, prefix and suffix stay 0 and every
    // NBSP becomes &nbsp;.
    if (rawSpaces != null)
    {
      var storedValue = stored!.Value;
      // The shared prefix, then the shared suffix of what remains past it.
      while (prefix < value.Length && prefix < storedValue.Length && value[prefix] == storedValue[prefix])
      {
        prefix++;
      }

      // Capping the suffix at what lies past the prefix keeps the two from overlapping, so a
      // repeated character such as editor "aa" against stored "a" is counted only once.
      while (suffix < value.Length - prefix && suffix < storedValue.Length - prefix &&
        value[^(suffix + 1)] == storedValue[^(suffix + 1)])
      {
        suffix++;
      }
    }

    var builder = new StringBuilder(value.Length);
    for (var index = 0; index < value.Length; index++)
    {
      var character = value[index];
      switch (character)
      {
        case '&':
          builder.Append("&amp;");
          break;
        case '<':
          builder.Append("&lt;");
          break;
        case '>':
          builder.Append("&gt;");
          break;
        case NonBreakingSpace:
          var position = index < prefix ? index : index >= value.Length - suffix
            ? stored!.Value.Length - (value.Length - index) : -1;
          builder.Append(rawSpaces != null && position >= 0 && rawSpaces.Contains(position)
            ? NonBreakingSpace.ToString() : "&nbsp;");
          break;
        default:
          builder.Append(value[index]);
          break;
      }
    }

    return builder.ToString();
  }

  /// <summary>
  /// Attribute values as the store spells them: double-quoted, with <c>&amp;</c>, <c>&quot;</c> and
  /// every NBSP (as <c>&amp;nbsp;</c>) escaped.
  /// </summary>
  internal static string EscapeAttribute(string value)
  {
    var builder = new StringBuilder(value.Length);
    foreach (var character in value)
    {
      switch (character)
      {
        case '&':
          builder.Append("&amp;");
          break;
        case '"':
          builder.Append("&quot;");
          break;
        case NonBreakingSpace:
          builder.Append("&nbsp;");
          break;
        default:
          builder.Append(character);
          break;
      }
    }

    return builder.ToString();
  }
}

/// <summary>
/// The stored markup's link spellings, as recorded at acquisition, keyed by the element's
/// attribute identity (<see cref="RtSpelling.LinkKey"/>).
/// </summary>
internal sealed class RtLinkSpellings
{
  /// <summary>
  /// Keyed by the same identity the encoder pairs links by: a repeated identity pairs in order.
  /// </summary>
  private readonly Dictionary<string, Queue<string>> _byKey = new(StringComparer.Ordinal);

  public RtLinkSpellings() { }

  public static RtLinkSpellings From(IEnumerable<RtNode> nodes)
  {
    var spellings = new RtLinkSpellings();
    spellings.Collect(nodes);
    return spellings;
  }

  private void Collect(IEnumerable<RtNode> nodes)
  {
    foreach (var node in nodes)
    {
      if (node is RtElement element)
      {
        if (element.Link?.StoredStartTag is { } spelling)
        {
          // The key comes from the same LinkKey the writer uses, so both sides compute identity
          // identically, including dropping the editor no-ops.
          var key = RtSpelling.LinkKey(element.Attributes);
          if (!_byKey.TryGetValue(key, out var queue))
          {
            _byKey[key] = queue = new Queue<string>();
          }

          queue.Enqueue(spelling);
        }

        // Recursion runs after the element's own tag is queued, giving a depth-first document
        // order that matches the order the writer takes them.
        Collect(element.Children);
      }
    }
  }

  /// <summary>
  /// The next recorded bytes for this identity; the occurrence is spent, so a further link wearing
  /// the same attributes falls through once all recorded ones are taken.
  /// </summary>
  public string? Take(string key) =>
    _byKey.TryGetValue(key, out var queue) && queue.Count > 0 ? queue.Dequeue() : null;
}

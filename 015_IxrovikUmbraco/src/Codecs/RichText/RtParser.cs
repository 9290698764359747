using System.Text;

namespace Ixrovik.Umbraco.Codecs.RichText;

/// <summary>
/// A strict parser for the rich-text markup, accepting one vocabulary per <see cref="RtDialect"/>.
/// It accepts nothing else.
///
/// <para>Parsing refuses what it does not understand rather than repairing it. Each of these is refused where it
/// stands:</para>
/// <list type="bullet">
/// <item>a close tag without its open;</item>
/// <item>a carriage return, whether it is the document's or a character reference's;</item>
/// <item>a reserved attribute;</item>
/// <item>an attribute value with an angle bracket inside it.</item>
/// </list>
/// </summary>
internal sealed partial class RtParser
{
    private readonly string _s;
    private readonly RtDialect _dialect;
    private readonly string _storeId;
    /// <summary>
    /// The cursor into _s. Every reader leaves it just past what it consumed.
    /// </summary>
    private int _p;

    private RtParser(string markup, RtDialect dialect, string storeId)
    {
        _s = markup;
        _dialect = dialect;
        _storeId = storeId;
    }

    private bool AtEnd => _p >= _s.Length;
    private char C => _s[_p];

    /// <summary>
    /// Parses the value's top-level blocks.
    /// </summary>
    public static List<RtNode> Parse(string markup, RtDialect dialect, string storeId)
    {
        var parser = new RtParser(markup, dialect, storeId);
        var top = parser.ParseChildren(RtModel.Top, "the rich text", null, false);
        // ParseChildren stops at any '</' and leaves it unread. If the top level stops before the
        // end, what stopped it is a close tag with no open element to match.
        if (!parser.AtEnd)
        {
            throw Refuse(UmbracoRichTextRefusalKind.Malformed, "a closing tag without its element near '" + parser.Snippet() + "'");
        }
        return top;
    }

    /// <summary>
    /// Parses children until a close tag (left unread for the caller) or the end of the document.
    /// <para>These go into the result:</para>
    /// <list type="bullet">
    /// <item>text;</item>
    /// <item>the white space between two blocks;</item>
    /// <item>the elements the enclosing model holds.</item>
    /// </list>
    /// <para>Anything else is refused.</para>
    /// </summary>
    private List<RtNode> ParseChildren(RtModel model, string where, string? parentName, bool insideLink)
    {
        var nodes = new List<RtNode>();
        while (!AtEnd)
        {
            if (At("</"))
            {
                break;
            }
            if (At("<!--"))
            {
                throw Refuse(UmbracoRichTextRefusalKind.Malformed, "an HTML comment in " + where);
            }
            if (At("<!") || At("<?"))
            {
                throw Refuse(UmbracoRichTextRefusalKind.Malformed, "a markup declaration in " + where);
            }
            if (C == '<')
            {
                // A tag must start with an ASCII letter straight after '<'. So '< p', '<1' and a
                // '<' at the very end are all refused here rather than read as text.
                if (_p + 1 < _s.Length && char.IsAsciiLetter(_s[_p + 1]))
                {
                    nodes.Add(ParseElement(model, where, insideLink));
                }
                else
                {
                    throw Refuse(UmbracoRichTextRefusalKind.Malformed, "a '<' that opens no tag near '" + Snippet() + "'");
                }
                continue;
            }

            var start = _p;
            // Text runs up to the next '<' or to the end of the document. A lone '>' in text is
            // therefore kept as text.
            var next = _s.IndexOf('<', _p);
            _p = next < 0 ? _s.Length : next;
            var raw = _s[start.._p];
            var text = Ixrovik.Markup.HtmlCharacterReferences.DecodeText(raw);
            // The check runs on the decoded text, so a carriage return written as a character
            // reference is refused as well as a literal one.
            if (text.Contains('\r'))
            {
                throw Refuse(UmbracoRichTextRefusalKind.DroppedByBrowser, "a carriage return in " + where);
            }
            if (!UmbracoRichTextNodeSet.HoldsText(model))
            {
                // In the stored dialect, white space between two elements travels as a gap.
                if (_dialect == RtDialect.Stored && IsInterBlockWhitespace(raw))
                {
                    // The gap keeps the raw white space exactly, so the stored spelling between
                    // blocks can be written back unchanged.
                    nodes.Add(new RtGap(raw));
                    continue;
                }
                throw Refuse(UmbracoRichTextRefusalKind.Misplaced, $"text directly inside {where} ('{Clip(text)}')");
            }
            // A line break opening a '<pre>' is not kept by a browser, so it is refused. A line written later
            // inside a '<pre>' is content and is kept exactly as written.
            if (parentName == "pre" && nodes.Count == 0 && text.StartsWith('\n'))
            {
                throw Refuse(UmbracoRichTextRefusalKind.DroppedByBrowser, "a line break opening a '<pre>'");
            }
            // Literal no-break space positions are only tracked in the stored dialect. Canonical
            // text carries null here.
            nodes.Add(new RtText(text, _dialect == RtDialect.Stored ? RawNonBreakingSpaces(raw, text) : null));
        }
        return nodes;
    }

    private RtNode ParseElement(RtModel model, string where, bool insideLink)
    {
        var tagStart = _p;
        var tag = ReadStartTag();
        var rawStart = _s[tagStart.._p];

        if (_dialect == RtDialect.Canonical)
        {
            // The placeholder marker is checked first. An image, block or embed holder that
            // carries the marker is read as a placeholder; without it, the same element is refused
            // as bare.
            if (tag.Has("data-ixrovik-embed"))
            {
                return ReadPlaceholderElement(tag, model, where, insideLink);
            }
            if (tag.Name is "img" or "umb-rte-block" or "umb-rte-block-inline" || IsEmbedHolder(tag))
            {
                throw Refuse(UmbracoRichTextRefusalKind.UnknownElement, "a bare '<" + tag.Name + ">' in canonical rich text (it travels only as its placeholder)");
            }
        }
        else
        {
            // A null result means the tag is none of the stored placeholders and falls through to
            // the node set like any typed element.
            var placeholder = TryStoredPlaceholder(tag, tagStart, model, where, insideLink);
            if (placeholder is not null)
            {
                return placeholder;
            }
        }

        // Everything below this line is an element the editor typed, so it is decided by the node set.
        var shape = UmbracoRichTextNodeSet.Element(tag.Name)
            ?? throw Refuse(UmbracoRichTextRefusalKind.UnknownElement, "the element '<" + tag.Name + ">'");
        if (!UmbracoRichTextNodeSet.Holds(model, shape.Category))
        {
            throw Refuse(UmbracoRichTextRefusalKind.Misplaced, "'<" + tag.Name + ">' inside " + where);
        }
        foreach (var attribute in tag.Attributes)
        {
            // Reserved names are checked before the shape's own attributes. A reserved name is
            // therefore always reported as reserved, even on a shape that would otherwise carry
            // it.
            if (UmbracoRichTextNodeSet.IsReserved(attribute.Name))
            {
                throw Refuse(UmbracoRichTextRefusalKind.ReservedAttribute, $"'{attribute.Name}' on '<{tag.Name}>'");
            }
            if (!UmbracoRichTextNodeSet.Carries(shape, attribute.Name))
            {
                throw Refuse(UmbracoRichTextRefusalKind.UnknownAttribute, $"the attribute '{attribute.Name}' on '<{tag.Name}>'");
            }
            // The check runs on the decoded value, so a bracket written as a character reference
            // is refused too.
            if (attribute.Value.IndexOfAny(['<', '>']) >= 0)
            {
                throw Refuse(UmbracoRichTextRefusalKind.AttributeAngleBracket, $"the attribute '{attribute.Name}' on '<{tag.Name}>' holds '<' or '>'");
            }
        }

        RtLink? link = null;
        var attributes = tag.Attributes;
        if (shape.Name == "a")
        {
            // A link inside a link is refused wherever it sits in the subtree, because insideLink
            // is passed down through every element below the outer link.
            if (insideLink)
            {
                throw Refuse(UmbracoRichTextRefusalKind.NestedLink, "a link inside a link");
            }
            (link, attributes) = _dialect == RtDialect.Canonical ? ReadCanonicalLink(tag) : ReadStoredLink(tag, rawStart);
        }

        var children = new List<RtNode>();
        if (shape.Model != RtModel.Void)
        {
            // Only elements whose model is Void may be self-closing. For any other element a
            // browser would treat '/>' as an open tag and swallow what follows.
            if (tag.SelfClosing)
            {
                throw Refuse(UmbracoRichTextRefusalKind.Malformed, "a self-closing '<" + tag.Name + " />' (a browser opens it and never closes it)");
            }
            // Children are parsed under this element's own model and with its name as the parent.
            // That is what lets the '<pre>' line-break rule see its first child.
            children = ParseChildren(shape.Model, "'<" + tag.Name + ">'", tag.Name, insideLink || link is not null);
            // The child loop stopped at some '</'. ReadEndTag refuses it unless it names this
            // element.
            ReadEndTag(tag.Name);
        }
        return new RtElement(shape, attributes, children, link);
    }

    /// <summary>
    /// The stored dialect's placeholders. Images, blocks, embeds and empty anchors each travel with their
    /// markup exactly as written.
    /// </summary>
    private RtPlaceholder? TryStoredPlaceholder(StartTag tag, int tagStart, RtModel model, string where, bool insideLink)
    {
        if (tag.Name == "img")
        {
            RequirePosition(model, RtCategory.Phrasing, where, "an image");
            RejectReserved(tag);
            if (tag.Has("data-tmpimg"))
            {
                throw Refuse(UmbracoRichTextRefusalKind.PendingUpload, "an image still waiting for its upload (data-tmpimg)");
            }
            var udi = tag.Get("data-udi");
            var mediaKey = udi is not null && udi.StartsWith("umb://media/", StringComparison.OrdinalIgnoreCase)
                && Guid.TryParseExact(udi["umb://media/".Length..], "N", out var key) ? key.ToString("D") : null;
            return new RtPlaceholder("image", RtCategory.Phrasing, _s[tagStart.._p], mediaKey, Label(tag.Get("alt") ?? tag.Get("title")));
        }

        if (tag.Name is "umb-rte-block" or "umb-rte-block-inline")
        {
            var inline = tag.Name == "umb-rte-block-inline";
            var category = inline ? RtCategory.Phrasing : RtCategory.Block;
            RequirePosition(model, category, where, inline ? "an inline block" : "a block");
            RejectReserved(tag);
            // A missing data-content-key is passed as null, and Guid.TryParse returns false for
            // it, so it is refused the same way as an unreadable key.
            if (!Guid.TryParse(tag.Get("data-content-key"), out var block))
            {
                throw Refuse(UmbracoRichTextRefusalKind.Malformed, $"a '<{tag.Name}>' without a block key (data-content-key)");
            }
            if (tag.SelfClosing)
            {
                throw Refuse(UmbracoRichTextRefusalKind.Malformed, "a self-closing '<" + tag.Name + " />'");
            }
            // The block marker comment the instance writes inside a block is passed over.
            if (At("<!--Umbraco-Block-->"))
            {
                // The marker is matched in exact case and only at the very start of the body.
                // Anything else inside the block makes the end-tag read below refuse it.
                _p += "<!--Umbraco-Block-->".Length;
            }
            ReadEndTag(tag.Name);
            return new RtPlaceholder(inline ? "inline-block" : "block", category, _s[tagStart.._p], block.ToString("D"), null);
        }

        if (IsEmbedHolder(tag))
        {
            // Only the element name decides the category. A span holder sits in phrasing content;
            // a div holder is flow content.
            var category = tag.Name == "span" ? RtCategory.Phrasing : RtCategory.Block;
            RequirePosition(model, category, where, "embedded media");
            RejectReserved(tag);
            if (tag.SelfClosing)
            {
                throw Refuse(UmbracoRichTextRefusalKind.Malformed, "a self-closing '<" + tag.Name + " />'");
            }
            SkipToEndOf(tag.Name);
            return new RtPlaceholder("embed", category, _s[tagStart.._p], Label(tag.Get("data-embed-url")), null);
        }

        // An a with an href goes on to the typed-element path as a link. Only an a with an id and
        // no href is treated as an anchor here. An a with neither falls through and meets the
        // missing-address refusal in the link readers.
        if (tag.Name == "a" && !tag.Has("href") && tag.Has("id"))
        {
            // An anchor without an address does not nest inside a link.
            if (insideLink)
            {
                throw Refuse(UmbracoRichTextRefusalKind.NestedLink, "an anchor inside a link");
            }
            RequirePosition(model, RtCategory.Phrasing, where, "an anchor");
            RejectReserved(tag);
            // Only an empty anchor, closed straight away, travels as a placeholder.
            if (tag.SelfClosing || !At("</"))
            {
                throw Refuse(UmbracoRichTextRefusalKind.LinkWithoutTarget, "a link without an address that is not an empty anchor");
            }
            ReadEndTag("a");
            return new RtPlaceholder("anchor", RtCategory.Phrasing, _s[tagStart.._p], null, Label(tag.Get("id")));
        }

        return null;
    }

    /// <summary>
    /// White space between two elements: a non-empty run of line breaks, spaces and tabs only.
    /// </summary>
    private static bool IsInterBlockWhitespace(string raw) => raw.Length > 0 && raw.All(static c => c is '\t' or '\n' or ' ');

    [System.Text.RegularExpressions.GeneratedRegex("&(#[0-9]+|#[xX][0-9a-fA-F]+|[A-Za-z][A-Za-z0-9]*);", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex CharacterReference();

    /// <summary>
    /// Which no-break spaces in <paramref name="raw"/> are literal ones, by position in
    /// <paramref name="decoded"/>, or <c>null</c> when there are none.
    /// <para>The answer is checked before it is given. The text between the character references is copied
    /// and each reference is decoded, rebuilding the text. The positions are returned only when the rebuilt
    /// text is exactly <paramref name="decoded"/>.</para>
    /// </summary>
    private static IReadOnlySet<int>? RawNonBreakingSpaces(string raw, string decoded)
    {
        // Only a literal U+00A0 in the raw markup counts. A no-break space written as a character
        // reference leaves the raw text without one, so the answer is null and nothing is
        // recorded.
        if (raw.IndexOf('\u00A0') < 0)
        {
            return null;
        }
        var positions = new HashSet<int>();
        var rebuilt = new StringBuilder(decoded.Length);

        void Literal(string literal)
        {
            foreach (var c in literal)
            {
                if (c == 0xA0)
                {
                    // Positions are counted in the rebuilt text. They are indexes into the decoded
                    // text only because the comparison at the end demands the two be equal.
                    positions.Add(rebuilt.Length);
                }
                rebuilt.Append(c);
            }
        }

        var previous = 0;
        foreach (System.Text.RegularExpressions.Match reference in CharacterReference().Matches(raw))
        {
            Literal(raw[previous..reference.Index]);
            rebuilt.Append(Ixrovik.Markup.HtmlCharacterReferences.DecodeText(reference.Value));
            previous = reference.Index + reference.Length;
        }
        Literal(raw[previous..]);
        // The rebuilt text can differ from the decoded text when a reference the pattern matched
        // decodes differently on its own than in context. In that case no positions are given
        // rather than wrong ones.
        return rebuilt.ToString() == decoded ? positions : null;
    }

    /// <summary>
    /// The wrapper the instance puts around an embed's rendering: a '<c>div</c>' or '<c>span</c>' with the class
    /// <c>umb-embed-holder</c>.
    /// </summary>
    private static bool IsEmbedHolder(StartTag tag)
        => tag.Name is "div" or "span"
            && (tag.Get("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("umb-embed-holder", StringComparer.Ordinal);

    private static void RequirePosition(RtModel model, RtCategory category, string where, string what)
    {
        if (!UmbracoRichTextNodeSet.Holds(model, category))
        {
            throw Refuse(UmbracoRichTextRefusalKind.Misplaced, what + " directly inside " + where);
        }
    }

    private static void RejectReserved(StartTag tag)
    {
        foreach (var attribute in tag.Attributes)
        {
            if (UmbracoRichTextNodeSet.IsReserved(attribute.Name))
            {
                throw Refuse(UmbracoRichTextRefusalKind.ReservedAttribute, $"'{attribute.Name}' on '<{tag.Name}>'");
            }
        }
    }

    /// <summary>
    /// The label a placeholder travels with, exactly as the editor wrote it. An empty value, or one holding
    /// an angle bracket or a carriage return, is no label at all.
    /// </summary>
    private static string? Label(string? value) => string.IsNullOrEmpty(value) || value.IndexOfAny(['<', '>', '\r']) >= 0 ? null : value;

    /// <summary>
    /// Moves past the body of a raw-markup element the parser does not structure, to just past its closing
    /// tag. A nested element of the same kind has to close first; a comment and a nested raw-markup element
    /// are passed over as what they are rather than as the end of this one. The body is never interpreted.
    /// </summary>
    private void SkipToEndOf(string name)
    {
        var depth = 1;
        while (true)
        {
            var open = _s.IndexOf('<', _p);
            if (open < 0)
            {
                throw Refuse(UmbracoRichTextRefusalKind.Malformed, "'<" + name + ">' is not closed");
            }
            _p = open;
            if (At("<!--"))
            {
                // The search for '-->' starts after the four characters of '<!--'. So '<!-->' is
                // not closed by its own dashes and runs on to a later '-->'.
                var close = _s.IndexOf("-->", _p + 4, StringComparison.Ordinal);
                if (close < 0)
                {
                    throw Refuse(UmbracoRichTextRefusalKind.Malformed, "an unclosed HTML comment");
                }
                _p = close + 3;
                continue;
            }
            if (AtTag("</" + name))
            {
                var close = _s.IndexOf('>', _p);
                if (close < 0)
                {
                    throw Refuse(UmbracoRichTextRefusalKind.Malformed, "'</" + name + "' is not closed");
                }
                _p = close + 1;
                // Depth starts at 1 for the holder itself. Each nested open of the same name adds
                // one, and only the end tag that brings it back to zero ends the skip.
                if (--depth == 0)
                {
                    return;
                }
                continue;
            }
            if (AtTag("<" + name))
            {
                depth++;
                // Only the '<' is stepped over. The next search then finds the next '<', which may
                // sit inside this nested tag's attributes; those are walked past as plain
                // characters.
                _p++;
                continue;
            }
            var raw = RawTextElements.FirstOrDefault(r => AtTag("<" + r));
            if (raw is not null)
            {
                // A raw-text body may hold '<' or something that looks like the holder's own end
                // tag. Its body is jumped over to the first matching end tag, in any letter case,
                // so nothing inside it is counted toward the depth.
                var close = _s.IndexOf("</" + raw, _p, StringComparison.OrdinalIgnoreCase);
                if (close < 0)
                {
                    throw Refuse(UmbracoRichTextRefusalKind.Malformed, "'<" + raw + ">' is not closed");
                }
                // Landing just past the '</' of the raw element's end tag means the next search
                // starts inside that tag, so the same end tag is never matched again. The rest of
                // that tag is then walked over one character at a time.
                _p = close + 2;
                continue;
            }
            _p++;
        }
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^/?\{localLink:(?<id>[^}]*)\}(?<rest>.*)$", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex LocalLink();

    /// <summary>
    /// Reads a link in the stored spelling.
    /// <para>A local link names a key or a UDI. An integer id is refused rather than interpreted. What follows
    /// the target must be an anchor or a query.</para>
    /// <para>Any other address is an external link. The canonical reference scheme is refused in it, and so is
    /// anything that looks like a local link.</para>
    /// </summary>
    private (RtLink Link, List<RtAttribute> Attributes) ReadStoredLink(StartTag tag, string rawStart)
    {
        var href = tag.Get("href") ?? throw Refuse(UmbracoRichTextRefusalKind.LinkWithoutTarget, "a link without an address that is not an empty anchor");
        if (tag.Has("data-culture"))
        {
            throw Refuse(UmbracoRichTextRefusalKind.LinkCulture, $"the link '{Clip(href)}' is pinned to the culture '{tag.Get("data-culture")}'");
        }
        var type = tag.Get("type");

        RtLink link;
        var match = LocalLink().Match(href);
        if (match.Success)
        {
            var id = match.Groups["id"].Value;
            var rest = match.Groups["rest"].Value;
            // What follows the target is the link's anchor and query string.
            if (rest.Length > 0 && rest[0] is not ('#' or '?'))
            {
                throw Refuse(UmbracoRichTextRefusalKind.LocalLinkSuffix, $"the local link '{Clip(href)}' continues with '{Clip(rest)}'");
            }
            RtLinkKind kind;
            if (Guid.TryParse(id, out var key))
            {
                // A bare key names no type, so the type attribute has to supply it.
                kind = type?.ToLowerInvariant() switch
                {
                    "document" => RtLinkKind.Document,
                    "media" => RtLinkKind.Media,
                    null => throw Refuse(UmbracoRichTextRefusalKind.LinkWithoutType, "the local link '" + Clip(href) + "' has no type (Umbraco does not resolve it)"),
                    _ => throw Refuse(UmbracoRichTextRefusalKind.LinkTypeMismatch, $"the local link '{Clip(href)}' is typed '{type}'"),
                };
            }
            else if (Udi(id, "umb://document/", out key))
            {
                kind = RtLinkKind.Document;
                if (type is not null && !type.Equals("document", StringComparison.OrdinalIgnoreCase))
                {
                    throw Refuse(UmbracoRichTextRefusalKind.LinkTypeMismatch, $"the local link '{Clip(href)}' is typed '{type}'");
                }
            }
            else if (Udi(id, "umb://media/", out key))
            {
                kind = RtLinkKind.Media;
                if (type is not null && !type.Equals("media", StringComparison.OrdinalIgnoreCase))
                {
                    throw Refuse(UmbracoRichTextRefusalKind.LinkTypeMismatch, $"the local link '{Clip(href)}' is typed '{type}'");
                }
            }
            else
            {
                // An id that is neither a key nor a known UDI is reported as a legacy integer link
                // when it parses as an int, and as an unknown reference otherwise.
                throw int.TryParse(id, out _)
                    ? Refuse(UmbracoRichTextRefusalKind.LegacyIntegerLink, "the local link '" + Clip(href) + "' names an integer id")
                    : Refuse(UmbracoRichTextRefusalKind.UnknownReference, "the local link '" + Clip(href) + "'");
            }
            link = new RtLink(kind, key, rest, null, rawStart);
        }
        else
        {
            // A stored external link must not already look canonical. Otherwise reading it back in
            // the canonical dialect would turn it into a store reference.
            if (href.StartsWith("ixrovik:", StringComparison.Ordinal))
            {
                throw Refuse(UmbracoRichTextRefusalKind.ReservedScheme, "the stored link '" + Clip(href) + "' uses the canonical reference scheme");
            }
            // Any href containing localLink in any case reaches this point only if the local-link
            // pattern failed. That covers encoded or mangled local links, and they are refused
            // rather than kept as external addresses.
            if (href.Contains("localLink", StringComparison.OrdinalIgnoreCase))
            {
                throw Refuse(UmbracoRichTextRefusalKind.UnknownReference, "the link '" + Clip(href) + "' (an encoded or malformed local link)");
            }
            if (type is not null && !type.Equals("external", StringComparison.OrdinalIgnoreCase))
            {
                throw Refuse(UmbracoRichTextRefusalKind.LinkTypeMismatch, $"the link '{Clip(href)}' is typed '{type}'");
            }
            link = new RtLink(RtLinkKind.External, Guid.Empty, "", href, rawStart);
        }

        // The type and the anchor attributes are the store's own spelling and are left out.
        // The address is rewritten to the link's canonical form.
        var canonicalHref = CanonicalHref(link);
        // Attribute order is kept. The type and data-anchor attributes are dropped, and href is
        // replaced by the canonical address computed from the link just built.
        var attributes = tag.Attributes
            .Where(a => a.Name is not ("type" or "data-anchor"))
            .Select(a => a.Name == "href" ? a with { Value = canonicalHref } : a)
            .ToList();
        return (link, attributes);
    }

    /// <summary>
    /// Reads a link in the canonical spelling: a reference into this store, with the link's anchor and query
    /// after it, or an external address.
    /// </summary>
    private (RtLink Link, List<RtAttribute> Attributes) ReadCanonicalLink(StartTag tag)
    {
        var href = tag.Get("href") ?? throw Refuse(UmbracoRichTextRefusalKind.LinkWithoutTarget, "a link without an address");
        // These three are the store's own spelling; the canonical dialect does not carry them.
        foreach (var name in new[] { "type", "data-anchor", "data-culture" })
        {
            if (tag.Has(name))
            {
                throw Refuse(UmbracoRichTextRefusalKind.UnknownAttribute, "'" + name + "' on a canonical link (the store's own spelling)");
            }
        }

        // An empty data-querystring is let through. A non-empty one is refused because the
        // canonical query belongs in the address suffix.
        var querystring = tag.Get("data-querystring");
        if (!string.IsNullOrEmpty(querystring))
        {
            throw Refuse(
                UmbracoRichTextRefusalKind.EditorQueryString,
                $"the link '{Clip(href)}' keeps its query '{Clip(querystring)}' apart from its address");
        }

        RtLink link;
        if (href.StartsWith("ixrovik:", StringComparison.Ordinal))
        {
            // The reference may carry the link's anchor and query after it.
            var split = href.IndexOfAny(['?', '#']);
            var formatted = split < 0 ? href : href[..split];
            var suffix = split < 0 ? "" : href[split..];
            if (!Ixrovik.Content.Contracts.ContentReferenceValue.TryParse(formatted, out var reference))
            {
                throw Refuse(UmbracoRichTextRefusalKind.UnknownReference, "the link '" + Clip(href) + "'");
            }
            // The store comparison is ordinal and case sensitive. A reference that differs from
            // this store's id only in letter case is refused as foreign.
            if (!string.Equals(reference.Store, _storeId, StringComparison.Ordinal))
            {
                throw Refuse(
                    UmbracoRichTextRefusalKind.ForeignStore,
                    $"the link '{Clip(href)}' points into the store '{reference.Store}', and this value belongs to '{_storeId}'");
            }
            if (!Guid.TryParse(reference.Target, out var key))
            {
                throw Refuse(UmbracoRichTextRefusalKind.UnknownReference, $"the link '{Clip(href)}' names no {(reference.Kind == Ixrovik.Content.Contracts.ContentReferenceKind.Asset ? "media" : "document")} key");
            }
            link = new RtLink(
                reference.Kind == Ixrovik.Content.Contracts.ContentReferenceKind.Asset ? RtLinkKind.Media : RtLinkKind.Document,
                key,
                suffix,
                null,
                null);
        }
        else
        {
            // The store's own spelling, or one that merely looks like it, is not a canonical link.
            if (href.Contains("localLink", StringComparison.OrdinalIgnoreCase))
            {
                throw Refuse(UmbracoRichTextRefusalKind.UnknownReference, "the link '" + Clip(href) + "' uses the store's own spelling; a canonical link names a ixrovik: reference");
            }
            // Executable addresses are checked only in the canonical dialect's external links.
            if (Ixrovik.Markup.MarkupUrls.ExecutableFinding(href, false) is { } executable)
            {
                throw Refuse(
                    UmbracoRichTextRefusalKind.ExecutableContent,
                    Ixrovik.Markup.ExecutableMarkup.StoreRefusal(executable + " in the link '" + Clip(href) + "'"));
            }
            link = new RtLink(RtLinkKind.External, Guid.Empty, "", href, null);
        }

        // The editor's no-op attributes are left out.
        return (link, RtSpelling.WithoutEditorNoOps(tag.Attributes));
    }

    /// <summary>
    /// Reads a UDI with the given prefix into its key.
    /// </summary>
    private static bool Udi(string id, string prefix, out Guid key)
    {
        key = Guid.Empty;
        return id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && Guid.TryParseExact(id[prefix.Length..], "N", out key);
    }

    /// <summary>
    /// The canonical address of a link. For a document or media, it is a reference into this store with the
    /// link's suffix after it; for an external link, it is the address as it stands.
    /// </summary>
    internal string CanonicalHref(RtLink link) => link.Kind switch
    {
        RtLinkKind.Document => new Ixrovik.Content.Contracts.ContentReferenceValue(_storeId, link.Key.ToString("D"), Ixrovik.Content.Contracts.ContentReferenceKind.Entry).Format() + link.Suffix,
        RtLinkKind.Media => new Ixrovik.Content.Contracts.ContentReferenceValue(_storeId, link.Key.ToString("D"), Ixrovik.Content.Contracts.ContentReferenceKind.Asset).Format() + link.Suffix,
        _ => link.ExternalHref,
    };

    // ---- tokenising ----

    /// <summary>A start tag: its name, its attributes in the order written, and whether it is self-closing.</summary>
    private sealed record StartTag(string Name, List<RtAttribute> Attributes, bool SelfClosing)
    {
        public bool Has(string name) => Attributes.Exists(a => a.Name == name);
        public string? Get(string name) => Attributes.Find(a => a.Name == name)?.Value;
    }

    private StartTag ReadStartTag()
    {
        // The caller has already seen '<' followed by a letter, so the name is never empty.
        _p++; // the '<'
        var nameStart = _p;
        while (!AtEnd && (char.IsAsciiLetterOrDigit(C) || C == '-'))
        {
            _p++;
        }
        // Tag and attribute names are lowered here, and every later name comparison is exact
        // against lower-case strings.
        var name = _s[nameStart.._p].ToLowerInvariant();

        var attributes = new List<RtAttribute>();
        while (true)
        {
            SkipWhitespace();
            if (AtEnd)
            {
                throw Refuse(UmbracoRichTextRefusalKind.Malformed, "the tag '<" + name + "' is not closed");
            }
            if (C == '>')
            {
                _p++;
                return new StartTag(name, attributes, false);
            }
            if (C == '/')
            {
                _p++;
                if (AtEnd)
                {
                    // A '/' at the very end loops back, where AtEnd refuses the unclosed tag.
                    continue;
                }
                if (C == '>')
                {
                    _p++;
                    return new StartTag(name, attributes, true);
                }
                // A stray '/' inside a tag is passed over.
                continue;
            }

            // An attribute name runs up to whitespace, '/', '=' or '>'; a quote or '<' inside it is refused.
            var nameBegin = _p;
            while (!AtEnd && !char.IsWhiteSpace(C) && C != '/' && C != '=' && C != '>')
            {
                if (C is '"' or '\'' or '<')
                {
                    throw Refuse(UmbracoRichTextRefusalKind.Malformed, $"a stray '{C}' in the tag '<{name}'");
                }
                _p++;
            }
            var attributeName = _s[nameBegin.._p].ToLowerInvariant();

            SkipWhitespace();
            var raw = "";
            // An attribute written without '=' gets the empty string as its value.
            if (!AtEnd && C == '=')
            {
                _p++;
                SkipWhitespace();
                if (AtEnd)
                {
                    throw Refuse(UmbracoRichTextRefusalKind.Malformed, "the tag '<" + name + "' is not closed");
                }
                if (C is '"' or '\'')
                {
                    var quote = C;
                    // A quoted value runs to the next matching quote and may hold '>' or '<'.
                    // Typed elements refuse those after decoding; placeholders rely on Label.
                    var end = _s.IndexOf(quote, _p + 1);
                    if (end < 0)
                    {
                        throw Refuse(UmbracoRichTextRefusalKind.Malformed, $"the attribute '{attributeName}' on '<{name}>' is not closed");
                    }
                    raw = _s[(_p + 1)..end];
                    _p = end + 1;
                }
                else
                {
                    var valueStart = _p;
                    while (!AtEnd && !char.IsWhiteSpace(C) && C != '>')
                    {
                        _p++;
                    }
                    raw = _s[valueStart.._p];
                }
            }

            var value = Ixrovik.Markup.HtmlCharacterReferences.DecodeAttributeValue(raw);
            if (value.Contains('\r'))
            {
                throw Refuse(UmbracoRichTextRefusalKind.DroppedByBrowser, $"a carriage return in the attribute '{attributeName}' on '<{name}>'");
            }
            // Names are already lowered, so HREF and href count as the same attribute twice.
            if (attributes.Exists(a => a.Name == attributeName))
            {
                throw Refuse(UmbracoRichTextRefusalKind.Malformed, $"the attribute '{attributeName}' twice on '<{name}>'");
            }
            attributes.Add(new RtAttribute(attributeName, value));
        }
    }

    private void ReadEndTag(string name)
    {
        if (!AtTag("</" + name))
        {
            throw Refuse(UmbracoRichTextRefusalKind.Malformed, $"'<{name}>' is not closed (near '{Snippet()}')");
        }
        // This steps past '</' and the name; AtTag has already checked that a boundary follows the
        // name.
        _p += name.Length + 2;
        SkipWhitespace();
        if (AtEnd || C != '>')
        {
            throw Refuse(UmbracoRichTextRefusalKind.Malformed, "the end tag '</" + name + "' is not closed");
        }
        _p++;
    }

    private void SkipWhitespace()
    {
        while (!AtEnd && char.IsWhiteSpace(C))
        {
            _p++;
        }
    }

    private bool At(string text) => string.CompareOrdinal(_s, _p, text, 0, text.Length) == 0;

    private bool AtTag(string prefix)
    {
        // The length is checked first so the comparison never reads past the end of the document.
        if (_p + prefix.Length > _s.Length || string.Compare(_s, _p, prefix, 0, prefix.Length, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return false;
        }
        var end = _p + prefix.Length;
        // The boundary check keeps '</a' from matching '</abbr' and '<span' from matching
        // '<spanx'.
        return end == _s.Length || char.IsWhiteSpace(_s[end]) || _s[end] is '/' or '>';
    }

    private string Snippet() => Clip(_s[_p..]);

    /// <summary>
    /// Example: a 50-character text becomes its first 40 characters followed by '…'; a text of 40
    /// characters or fewer is returned as it is.
    /// </summary>
    internal static string Clip(string text) => text.Length > 40 ? text[..40] + "…" : text;

    internal static UmbracoRichTextNotRepresentableException Refuse(UmbracoRichTextRefusalKind kind, string message)
        => new(kind, message);

    /// <summary>
    /// The raw-text elements whose content is not markup and may itself contain what looks like a tag; their
    /// bodies are passed over wholesale, never structured.
    /// </summary>
    private static readonly string[] RawTextElements = ["iframe", "script", "style", "textarea", "title", "noscript"];
}

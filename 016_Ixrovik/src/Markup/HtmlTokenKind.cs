/*
 * Kinds of HTML token: text, tags, comments, raw text, CDATA.
 */
using System.Runtime.CompilerServices;
using Ixrovik.Markup;

namespace Ixrovik.Markup;

public enum HtmlTokenKind
{
    Text,
    StartTag,
    EndTag,
    Comment,
    RawText,
    CData,
}

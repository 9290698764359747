using System.Net;

namespace Ixrovik.Markup;

/// <summary>
/// Character references (<c>&amp;amp;</c>, <c>&amp;#160;</c>, <c>&amp;#x2F;</c>) read back into the
/// characters they stand for, in text and in attribute values.
/// </summary>
public static class HtmlCharacterReferences
{
    /// <summary>The characters a run of text stands for.</summary>
    public static string DecodeText(string raw) => WebUtility.HtmlDecode(raw);

    /// <summary>The characters an attribute value stands for, without its quotes.</summary>
    public static string DecodeAttributeValue(string raw) => WebUtility.HtmlDecode(raw);
}

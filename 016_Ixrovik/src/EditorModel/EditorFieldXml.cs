using System;
using System.Xml;

namespace Ixrovik.EditorModel;

/// <summary>
/// The small XML readers the editor's own values share: a raw field value carrying one element, such as a
/// <c>&lt;link/&gt;</c> document, or nothing where none was picked.
/// </summary>
public static class EditorFieldXml
{
    public static string GetAttribute(string value, string name)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // A null, empty or malformed value, or a missing attribute, all give an empty string and
        // never throw.
        try
        {
            var document = new XmlDocument();
            document.LoadXml(value);
            return document.DocumentElement?.GetAttribute(name) ?? string.Empty;
        }
        catch (XmlException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// An attribute's Guid, null when the value carries none or another kind of value, and null rather than
    /// <see cref="Guid.Empty"/> when it carries <c>00000000-…</c>.
    /// </summary>
    public static Guid? GetIdAttribute(string value, string name)
        => Guid.TryParse(GetAttribute(value, name), out var id) && id != Guid.Empty ? id : null;
}

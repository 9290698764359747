/*
 * Writes YAML text for item trees by hand. Each call emits whole lines at the current indent,
 * which moves in steps of two, after the constructor writes the document marker. A list item
 * pushes its starting indent onto a stack and indents its body by two. The next list item, or
 * DecreaseIndent, pops back out so that siblings line up. Scalars are quoted only when YAML would
 * read them as something other than a plain string. Multi-line values become literal blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixrovik.Utils.Yaml;

/// <summary>
/// Small YAML text writer for the item exchange format. This intentionally avoids
/// generic YAML serialization because item trees need predictable map/list shapes
/// and stable key order.
/// </summary>
internal sealed class RainbowYamlItemWriter : IYamlItemWriter
{
    private readonly TextWriter _writer;
    private int _indent;
    private readonly Stack<int> _listItemIndents = new();

    public RainbowYamlItemWriter(TextWriter writer)
    {
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _writer.WriteLine("---");
    }

    /// <summary>
    /// Closes an open sibling item first. At indent 0, the first call writes "- Language: en" and
    /// moves to 2. A second call pops back to 0 before writing, rather than nesting.
    /// </summary>
    public void WriteBeginListItem(string key, string value)
    {
        CloseCurrentListItem();
        WriteIndent(_indent);
        _writer.Write("- ");
        WriteKeyValue(key, value);
        _listItemIndents.Push(_indent);
        _indent += 2;
    }

    public void WriteMap(string key)
    {
        WriteIndent(_indent);
        _writer.Write(key);
        _writer.WriteLine(":");
    }

    public void WriteMap(string key, string value)
    {
        if (value != null && (value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0))
        {
            WriteBlockScalar(key, value);
            return;
        }

        WriteIndent(_indent);
        WriteKeyValue(key, value);
    }

    public void IncreaseIndent()
    {
        _indent += 2;
    }

    /// <summary>
    /// Popping first lets a caller leave a list while its last item is still open. With an item
    /// body at 6 over a list at 4, one call goes to 4 and then to 2.
    /// </summary>
    public void DecreaseIndent()
    {
        CloseCurrentListItem();
        _indent = Math.Max(0, _indent - 2);
    }

    /// <summary>
    /// Null and empty both become a quoted empty string, so they are never read as null.
    /// Backslashes are escaped before quotes so the added escapes are not doubled.
    /// </summary>
    internal static string FormatScalar(string value)
    {
        value = value ?? string.Empty;
        if (value.Length == 0)
        {
            return "\"\"";
        }

        if (!NeedsQuotes(value))
        {
            return value;
        }

        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// CRLF and lone CR both become LF. Each line, empty ones included, is written two spaces
    /// deeper than the key.
    /// </summary>
    private void WriteBlockScalar(string key, string value)
    {
        WriteIndent(_indent);
        _writer.Write(key);
        _writer.WriteLine(": |");
        string[] lines = value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (string line in lines)
        {
            WriteIndent(_indent + 2);
            _writer.WriteLine(line);
        }
    }

    private void WriteKeyValue(string key, string value)
    {
        _writer.Write(key);
        _writer.Write(": ");
        _writer.WriteLine(FormatScalar(value));
    }

    private void CloseCurrentListItem()
    {
        while (_listItemIndents.Count > 0 && _indent == _listItemIndents.Peek() + 2)
        {
            _indent = _listItemIndents.Pop();
        }
    }

    private void WriteIndent(int indent)
    {
        for (int i = 0; i < indent; i++)
        {
            _writer.Write(' ');
        }
    }

    /// <summary>
    /// Quotes values a YAML reader would trim, read as null or boolean, treat as an indicator or
    /// comment, or parse as a date or number. For example, "007" and "1.5" come out quoted.
    /// </summary>
    private static bool NeedsQuotes(string value)
    {
        if (char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[value.Length - 1]))
        {
            return true;
        }

        switch (value)
        {
            case "null":
            case "Null":
            case "NULL":
            case "true":
            case "True":
            case "TRUE":
            case "false":
            case "False":
            case "FALSE":
                return true;
        }

        if ("-?:{}[],&*#!|>'\"@`".IndexOf(value[0]) >= 0)
        {
            return true;
        }

        if (value.IndexOf(": ", StringComparison.Ordinal) >= 0 || value.IndexOf(" #", StringComparison.Ordinal) >= 0)
        {
            return true;
        }

        return DateTime.TryParse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out _)
            || decimal.TryParse(
                value,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out _);
    }
}

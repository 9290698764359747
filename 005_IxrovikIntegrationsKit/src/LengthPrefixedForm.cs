using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// D007 §2a length-prefixed fields, for an integration store's own hash over its declared state: the shared function
/// writer-mints and reader-recomputes byte-equally, so no delimiter in a path or relation-type name can ever splice two
/// members into one another.
/// </summary>
public static class LengthPrefixedForm
{
    /// <summary>one field, length-prefixed in UTF-8 bytes.</summary>
    public static string Field(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The prefix counts UTF-8 bytes, not chars: "é" is written "2:é", so a reader splitting on
        // byte counts reads it back exactly.
        return Encoding.UTF8.GetByteCount(text).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + text;
    }

    /// <summary>one newline-terminated record over its fields.</summary>
    public static string Record(params string[] fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var builder = new StringBuilder();
        foreach (var field in fields)
            builder.Append(Field(field));
        // The newline ends the record after all fields; with length prefixes, a newline inside a
        // field cannot end it early.
        return builder.Append('\n').ToString();
    }

    /// <summary>one header over its records, order-insensitive: the records sort ordinally before they are joined.</summary>
    public static string Section(string header, IEnumerable<string> records)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(records);
        var sorted = records.ToList();
        // Ordinal sort makes the hash independent of input order and of culture; a duplicate
        // record is kept and counts twice.
        sorted.Sort(StringComparer.Ordinal);
        return header + string.Concat(sorted);
    }

    /// <summary>the lowercase-hex SHA-256 of a section's canonical bytes (UTF-8).</summary>
    public static string SectionHash(string header, IEnumerable<string> records) => Hash(Section(header, records));

    /// <summary>the lowercase-hex SHA-256 of exact bytes (UTF-8).</summary>
    public static string Hash(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Lowercase hex gives the 64-character form writers and readers compare byte-equally.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}

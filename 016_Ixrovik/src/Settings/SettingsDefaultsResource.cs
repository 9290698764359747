/*
 * Carries one embedded text asset's origin, key, area and bytes. CRLF is normalized to LF once, in
 * the constructor, so Utf8Bytes and Text hold no CRLF pairs. AreaOf derives an area from a key
 * when none is declared.
 */
using System;

namespace Ixrovik.Settings;

/// <summary>
/// One long-text asset shipped in an assembly as a settings default.
/// </summary>
public sealed class SettingsDefaultsResource
{
    public SettingsDefaultsResource(string assemblyName, string resourceName, string key, string area, byte[] utf8Bytes)
    {
        AssemblyName = assemblyName;
        ResourceName = resourceName;
        Key = key;
        Area = area;
        Utf8Bytes = NormalizeLineEndings(utf8Bytes ?? throw new ArgumentNullException(nameof(utf8Bytes)));
    }

    public string AssemblyName { get; }

    public string ResourceName { get; }

    public string Key { get; }

    public string Area { get; }

    /// <summary>
    /// UTF-8 bytes with CRLF folded to LF.
    /// </summary>
    public byte[] Utf8Bytes { get; }

    public string Text => System.Text.Encoding.UTF8.GetString(Utf8Bytes);

    public static string AreaOf(string key, string declaredArea)
    {
        if (!string.IsNullOrWhiteSpace(declaredArea))
            return declaredArea;
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("A shipped-defaults resource key is required.", nameof(key));
        var dot = key.IndexOf('.');
        // dot > 0 takes the prefix before the first dot, so 'editor.help' gives 'editor'. A key
        // with no dot, or one starting with a dot such as '.x', is returned whole.
        return dot > 0 ? key[..dot] : key;
    }

    public static byte[] NormalizeLineEndings(byte[] utf8Bytes)
    {
        if (utf8Bytes == null)
            throw new ArgumentNullException(nameof(utf8Bytes));
        // Input without any CR byte is returned as the same array, not a copy.
        if (Array.IndexOf(utf8Bytes, (byte)'\r') < 0)
            return utf8Bytes;

        var normalized = new byte[utf8Bytes.Length];
        var count = 0;
        for (var i = 0; i < utf8Bytes.Length; i++)
        {
            var b = utf8Bytes[i];
            // Only a CR directly before an LF is dropped; a lone CR, including one at the end, is
            // kept. E.g. 'a\r\nb' becomes 'a\nb', 3 bytes.
            if (b == (byte)'\r' && i + 1 < utf8Bytes.Length && utf8Bytes[i + 1] == (byte)'\n')
                continue;
            normalized[count++] = b;
        }

        Array.Resize(ref normalized, count);
        return normalized;
    }
}

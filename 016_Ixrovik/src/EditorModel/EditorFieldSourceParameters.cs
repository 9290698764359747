using System;

namespace Ixrovik.EditorModel;

/// <summary>
/// One parameter out of the <c>key=value&amp;key=value</c> form the editor's own fields carry their configuration in.
/// </summary>
public static class EditorFieldSourceParameters
{
    public static string Extract(string name, string source)
    {
        if (string.IsNullOrEmpty(source))
        {
            return string.Empty;
        }

        // Empty pieces such as "a=1&&b=2" are skipped, and pieces without "=" are ignored. The
        // first key that matches wins.
        foreach (var parameter in source.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = parameter.IndexOf('=');
            if (separator < 0)
            {
                continue;
            }

            // Only the key is trimmed and matched without case; the value is returned raw, not
            // URL-decoded and not trimmed. For "Mode=x&mode=y" with name "mode" the result is "x".
            var key = parameter.Substring(0, separator).Trim();
            if (key.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return parameter.Substring(separator + 1);
            }
        }

        return string.Empty;
    }
}

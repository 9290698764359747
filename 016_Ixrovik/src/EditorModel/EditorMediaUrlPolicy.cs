namespace Ixrovik.EditorModel;

using System;

/// <summary>
/// Makes an http media address protocol-relative, so the browser resolves it
/// against the scheme of the current page.
/// </summary>
public static class EditorMediaUrlPolicy
{
    public static string? UseBrowserProtocol(string? url)
    {
        if (url == null || !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }
        return url.Substring("http:".Length);
    }
}

/*
 * Extends the content icon catalog with a standard theme folder and accessible icon URLs.
 */
namespace Ixrovik.Utils;

public interface INativeIconCatalog : Integrations.IContentIconCatalog
{
    string StandardThemeFolder { get; }

    string EnsureIconUrlIsAccessible(string? url);
}

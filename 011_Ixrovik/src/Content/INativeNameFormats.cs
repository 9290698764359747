using System;
using System.Globalization;

namespace Ixrovik.Content;

/// <summary>
/// Parses and formats the native provider's text identities (language names,
/// version numbers and item ids) before a value enters the shared content
/// contract. Callers handle a null result.
/// </summary>
public interface INativeNameFormats
{
    /// <summary>
    /// Normalizes native text identities; callers handle a null result.
    /// </summary>
    string NormalizeLanguage(string languageName);
    bool TryNormalizeLanguage(string languageName, out string normalized);
    bool TryGetCulture(string languageName, out CultureInfo culture);

    /// <summary>
    /// Version parsing accepts an int or a string.
    /// </summary>
    int ParseVersion(int version);
    int ParseVersion(string version);

    Guid ParseId(string id);
}

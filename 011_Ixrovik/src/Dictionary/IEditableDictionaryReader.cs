using System.Collections.Generic;
using Ixrovik.Sites;

namespace Ixrovik.Dictionary;

/// <summary>
/// Reads a site's dictionary home item for human review/editing, keeping
/// comments and (for fields) the dictionary item id. Read-only.
///
/// Distinct from <see cref="DictionaryService"/>, which is the write/localization
/// path.
/// </summary>
public interface IEditableDictionaryReader
{
    /// <summary>
    /// Read-only; returns phrases keyed by name for one site and language, with comments and item
    /// ids kept.
    /// </summary>
    Dictionary<string, EditablePhrase> GetEditableTranslations(SiteDescriptor siteContext, string languageName);
}

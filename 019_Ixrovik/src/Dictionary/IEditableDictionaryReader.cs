/*
 * Declares reading editable translations for a site and language, returned in a dictionary keyed
 * by string.
 */
using Sitecore.Globalization;
using Sitecore.Sites;
using System.Collections.Generic;

namespace Ixrovik.Dictionary;

public interface IEditableDictionaryReader
{
    Dictionary<string, EditablePhrase> GetEditableTranslations(SiteContext siteContext, Language language);
}

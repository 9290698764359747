/*
 * Holds one fixed Sitecore ID as a shared constant, parsed once.
 */
using Sitecore.Data;

namespace Ixrovik
{
    public static class TranslationTemplates
    {
        public static readonly ID BaseTranslationProvider = ID.Parse("{04F66E30-F295-418E-85D9-D8B73558F6D5}");
    }
}

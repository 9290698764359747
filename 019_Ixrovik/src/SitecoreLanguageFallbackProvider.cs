/*
 * Supplies a field fallback chain that holds only the given field itself.
 */
using System.Collections.Generic;
using Sitecore.Data.Fields;

namespace Ixrovik
{
    public class SitecoreLanguageFallbackProvider : IFallbackProvider
    {
        public List<Field> GetFallbackFieldChain(Field field)
        {
            return new List<Field> { field };
        }
    }
}

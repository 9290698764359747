/*
 * Holds a page's schema as its page-level fields plus its named placeholders.
 */
using System.Collections.Generic;

namespace Ixrovik.ComponentProviders.SchemaProviders
{
    public class PageSchema
    {
        public List<SchemaField> PageFields { get; set; }
        public List<SchemaPlaceholder> Placeholders { get; set; }
    }
}

using Ixrovik.ComponentProviders.SchemaProviders;
using Sitecore;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Links;

namespace Ixrovik.Services
{
    /// <summary>
    /// Both overloads expect the item already in the wanted language; only the first lets the
    /// caller supply the PageSchema.
    /// </summary>
    public interface IPageEmbeddingTextBuilder
    {
        /// <summary>
        /// Builds the embedding text for a single page using the supplied page schema
        /// </summary>
        string BuildEmbeddingText(Item itemInLanguage, PageSchema pageSchema);

        /// <summary>
        /// Builds the embedding text for a single page
        /// </summary>
        string BuildEmbeddingText(Item itemInLanguage);
    }
}

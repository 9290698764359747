using Sitecore.Data.Items;
using Ixrovik.ComponentProviders.SchemaProviders;

namespace Ixrovik.Services
{
    /// <summary>
    /// Chooses the textual content used for embeddings: page-based text when the item
    /// has presentation (layout), otherwise plain field-based <see cref="EmbeddingTextContentBuilder"/> text.
    /// </summary>
    public static class EmbeddingTextContentResolver
    {
        /// <summary>
        /// Returns text suitable for embedding the language-version item.
        /// </summary>
        /// <param name="pageSchema">Optional pre-built <see cref="PageSchema"/>. Pass when the caller
        /// already builds the schema to avoid building it twice.</param>
        public static string GetTextForEmbeddingItem(Item itemInLanguage, IPageEmbeddingTextBuilder pageBuilder, PageSchema pageSchema = null)
        {
            // A null item gives an empty string rather than an exception.
            if (itemInLanguage == null) return string.Empty;
            // Page-based text needs both a builder and a presentation layout on the item.
            // Otherwise the field-based text with the item path is used, and pageSchema is
            // ignored.
            if (pageBuilder != null && EmbeddingPageItemHelper.HasPresentationLayout(itemInLanguage))
                return pageBuilder.BuildEmbeddingText(itemInLanguage, pageSchema);
            return EmbeddingTextContentBuilder.CreateTextContent(itemInLanguage);
        }
    }
}

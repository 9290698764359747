using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Search;

namespace Ixrovik.Services;

/// <summary>
/// Builds the natural-language text that represents a page for embedding and hybrid search.
/// </summary>
public interface IPageEmbeddingTextBuilder
{
    /// <summary>
    /// Builds the embedding text for a page item.
    /// </summary>
    /// <param name="itemInLanguage">The language-specific item to build text for.</param>
    /// <returns>The embedding text built from the item's schema and fields, or null if it cannot be built.</returns>
    string BuildEmbeddingText(ContentItemDescriptor itemInLanguage);

    /// <summary>
    /// Builds the embedding text for a page item using an already-loaded schema.
    /// </summary>
    string BuildEmbeddingText(ContentItemDescriptor itemInLanguage, PageSchema pageSchema);

    /// <summary>
    /// Builds the embedding text from an index document.
    /// </summary>
    string BuildEmbeddingText(ContentStub itemInLanguage, PageSchema pageSchema);

    /// <summary>
    /// Builds the embedding text using the supplied typed search read services.
    /// </summary>
    string BuildEmbeddingText(ContentStub itemInLanguage, PageSchema pageSchema, SearchStoreReads reads);

    /// <summary>
    /// Builds the embedding text using the supplied typed read services and gate.
    /// </summary>
    string BuildEmbeddingText(ContentStub itemInLanguage, PageSchema pageSchema, SearchStoreReads reads, EmbeddingTextReadGate readGate);
}

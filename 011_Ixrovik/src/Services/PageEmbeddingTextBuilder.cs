/*
 * Builds the text used to embed a page. It starts with the page's own text and, when the page has
 * a presentation layout, appends the text of each component's data-source item under a heading.
 * The descriptor overloads read through the registry with no read gate. The stub overloads use the
 * caller's reads, falling back to the registry, and may pass a read gate. Both paths end in
 * Aggregate, which collects the components and filters their data-source items by id, store, gate
 * and content before appending them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Search;

namespace Ixrovik.Services
{
    public class PageEmbeddingTextBuilder : IPageEmbeddingTextBuilder
    {
        private readonly ComponentsProviderFactory? _componentsProviderFactory;
        private readonly SchemaFactory? _schemaFactory;

        public PageEmbeddingTextBuilder(ComponentsProviderFactory? componentsProviderFactory, SchemaFactory? schemaFactory)
        {
            _componentsProviderFactory = componentsProviderFactory;
            _schemaFactory = schemaFactory;
        }

        public string BuildEmbeddingText(Ixrovik.Content.ContentItemDescriptor? itemInLanguage)
        {
            return BuildEmbeddingText(itemInLanguage, null);
        }

        public string BuildEmbeddingText(Ixrovik.Content.ContentItemDescriptor? itemInLanguage, PageSchema? pageSchema)
        {
            // A null item produces empty text.
            if (itemInLanguage == null)
            {
                return string.Empty;
            }

            // Items without a presentation layout contribute only their own text, with no
            // component section.
            if (!EmbeddingPageItemHelper.HasPresentationLayout(EmbeddingTextContentResolver.CoordinateOf(itemInLanguage)))
            {
                return EmbeddingTextContentBuilder.CreateTextContent(itemInLanguage, true);
            }

            // The descriptor path always reads through SearchStoreReads.Registry and applies no
            // read gate.
            return Aggregate(
                EmbeddingTextContentBuilder.CreateTextContent(itemInLanguage, true),
                itemInLanguage.ToContentItemReference(),
                ContractTypes.KeyOf(itemInLanguage.StoreId, itemInLanguage.TemplateId),
                itemInLanguage.StoreId,
                itemInLanguage.Id,
                itemInLanguage.LanguageName,
                pageSchema,
                SearchStoreReads.Registry);
        }

        public string BuildEmbeddingText(ContentStub? itemInLanguage, PageSchema? pageSchema)
        {
            return BuildEmbeddingText(itemInLanguage, pageSchema, null);
        }

        public string BuildEmbeddingText(ContentStub? itemInLanguage, PageSchema? pageSchema, SearchStoreReads? reads)
        {
            return BuildEmbeddingText(itemInLanguage, pageSchema, reads, null);
        }

        public string BuildEmbeddingText(
            ContentStub? itemInLanguage,
            PageSchema? pageSchema,
            SearchStoreReads? reads,
            EmbeddingTextReadGate? readGate)
        {
            if (itemInLanguage == null)
            {
                return string.Empty;
            }

            // The same reads are used for the layout check, the page text, the component reference
            // and every component lookup.
            var effectiveReads = reads ?? SearchStoreReads.Registry;

            if (!EmbeddingPageItemHelper.HasPresentationLayout(itemInLanguage.Reference, effectiveReads))
            {
                return EmbeddingTextContentBuilder.CreateTextContent(itemInLanguage, true, effectiveReads);
            }

            // The component reference is built with the persisted version looked up through the
            // same reads.
            return Aggregate(
                EmbeddingTextContentBuilder.CreateTextContent(itemInLanguage, true, effectiveReads),
                itemInLanguage.ToComponentReference(stub => effectiveReads.PersistedVersionOf(stub)),
                itemInLanguage.Type,
                itemInLanguage.Reference.StoreId,
                itemInLanguage.Reference.ItemId,
                itemInLanguage.Reference.Locale,
                pageSchema,
                effectiveReads,
                readGate);
        }

        /// <summary>
        /// Composes the page's own text with every reachable component's own text.
        /// </summary>
        /// <param name="baseText">The page's own text.</param>
        /// <param name="pageReference">The page's reference, used to select the components provider.</param>
        /// <param name="pageTypeKey">The page's type key.</param>
        /// <param name="storeId">
        /// The document's store. A component whose data source item resolves to another store is skipped.
        /// </param>
        /// <param name="pageId">The page's own item id, excluded from its own component aggregate.</param>
        /// <param name="locale">The language the document is being embedded in.</param>
        /// <param name="readGate">
        /// When set, a component whose data source item the gate does not allow to be read
        /// is <b>omitted from the aggregate</b>.
        /// </param>
        private string Aggregate(
            string baseText,
            ContentItemReference? pageReference,
            string? pageTypeKey,
            string? storeId,
            Guid pageId,
            string? locale,
            PageSchema? pageSchema,
            SearchStoreReads reads,
            EmbeddingTextReadGate? readGate = null)
        {
            var builder = new StringBuilder();
            // The page's own text comes first; components follow in the order the collector
            // returned them.
            builder.AppendLine(baseText);

            var flatComponents = PageEmbeddingComponentsCollector.CollectFlatComponents(
                pageReference,
                pageTypeKey,
                _componentsProviderFactory,
                _schemaFactory,
                pageSchema);

            // A data-source item shared by three components is embedded once, under the first
            // component's name.
            var seenDataSourceItemIds = new HashSet<Guid>();

            foreach (var componentData in flatComponents)
            {
                if (componentData?.DataSourceItem == null)
                {
                    continue;
                }

                var dataSourceItemId = componentData.DataSourceItem.Id;
                // Components with an empty data-source id are skipped.
                if (dataSourceItemId == Guid.Empty || !seenDataSourceItemIds.Add(dataSourceItemId))
                {
                    continue;
                }

                // Read through the reads carried by the caller.
                var componentStub = reads.DescribeIn(storeId, dataSourceItemId, locale);
                // The item is looked up in the page's store and locale. A result that reports a
                // different store is skipped, even if the lookup returned it.
                if (componentStub == null || !string.Equals(componentStub.Reference?.StoreId, storeId, StringComparison.Ordinal))
                {
                    continue;
                }

                // A gated-out item is skipped without being retried. Its id is already in the seen
                // set, so later components with the same data source are skipped too.
                if (readGate != null && !readGate.MayRead(componentStub))
                {
                    continue;
                }

                var componentText = EmbeddingTextContentBuilder.CreateTextContent(componentStub, false, reads);
                // The page's own item is excluded here, after the lookup. Items with only
                // whitespace text are dropped as well.
                if (string.IsNullOrWhiteSpace(componentText) || dataSourceItemId == pageId)
                {
                    continue;
                }

                // The heading uses the component's name, then its type, then "?".
                var componentName = componentData.Name ?? componentData.Type ?? "?";
                builder.AppendLine();
                builder.AppendLine($"--- Component: {componentName} ---");
                builder.AppendLine(componentText);
            }

            // Trim removes the trailing newline. With no components, the result is just the
            // trimmed page text.
            return builder.ToString().Trim();
        }
    }
}

/*
 * Builds the text used to embed a page: the page's own fields, then, when it has a layout, the
 * text of each distinct component data source item read in the page's language, each under a "---
 * Component: name ---" header. Components are discovered through PageEmbeddingComponentsCollector.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.Services;

public class PageEmbeddingTextBuilder : IPageEmbeddingTextBuilder
{
    private readonly ComponentsProviderFactory _componentsProviderFactory;
    private readonly SchemaFactory _schemaFactory;

    public PageEmbeddingTextBuilder(ComponentsProviderFactory componentsProviderFactory, SchemaFactory schemaFactory)
    {
        _componentsProviderFactory = componentsProviderFactory;
        _schemaFactory = schemaFactory;
    }

    public string BuildEmbeddingText(Item itemInLanguage)
    {
        return BuildEmbeddingText(itemInLanguage, null);
    }

    public string BuildEmbeddingText(Item itemInLanguage, PageSchema pageSchema)
    {
        if (itemInLanguage == null)
            return string.Empty;

        // Items without a presentation layout get only their own text, and this path returns it
        // untrimmed.
        if (!EmbeddingPageItemHelper.HasPresentationLayout(itemInLanguage))
            return EmbeddingTextContentBuilder.CreateTextContent(itemInLanguage, true);

        var pageText = EmbeddingTextContentBuilder.CreateTextContent(itemInLanguage, true);
        var sb = new StringBuilder();
        sb.AppendLine(pageText);

        var componentsInPage = PageEmbeddingComponentsCollector.CollectFlatComponents(itemInLanguage, _componentsProviderFactory, _schemaFactory, pageSchema);
        var seenIds = new HashSet<ID>();
        
        foreach (var component in componentsInPage)
        {
            // Skip if component or DataSourceItem is null
            if (component?.DataSourceItem == null)
                continue;

            var dataSourceId = component.DataSourceItem.ID;
            // An id is recorded before its content is checked, so a data source shared by several
            // components is considered only once, even if it produced no text.
            if (ID.IsNullOrEmpty(dataSourceId) || !seenIds.Add(dataSourceId))
                continue;

            // Reloads the data source from the page's database in the page's language, so
            // component text matches the language version being embedded.
            var contentItem = itemInLanguage.Database.GetItem(dataSourceId, itemInLanguage.Language);
            if (contentItem == null)
                continue;

            var contentText = EmbeddingTextContentBuilder.CreateTextContent(contentItem, false);
            if (string.IsNullOrWhiteSpace(contentText))
                continue;

            // Skip if the DataSource is the same item we're processing (avoid duplicate)
            if (dataSourceId == itemInLanguage.ID)
                continue;

            sb.AppendLine();
            // The header falls back from Name to Type to "?".
            sb.AppendLine($"--- Component: {component.Name ?? component.Type ?? "?"} ---");
            sb.AppendLine(contentText);
        }
        // Trim drops the trailing newline and any leading whitespace of the page text.
        return sb.ToString().Trim();
    }
}

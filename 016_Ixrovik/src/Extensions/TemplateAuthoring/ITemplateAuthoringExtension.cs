using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Extensions.TemplateAuthoring;

/// <summary>Loads and saves native template definitions.</summary>
public interface ITemplateAuthoringExtension : IContentExtension
{
    /// <summary>
    /// Returns null when the item is not a template authoring item.
    /// </summary>
    TemplateAuthoringItem? Find(ContentRef item);
    /// <summary>
    /// The except item is skipped so a rename does not clash with the item's own name.
    /// </summary>
    bool HasChildNamed(ContentRef parent, string name, ContentRef except);
    TemplateAuthoringLoad Load(ContentRef template);
    TemplateAuthoringResult Create(ContentRef parent, TemplateAuthoringDefinition definition);
    /// <summary>
    /// The caller supplies the reorder callback, which applies the new child order during the
    /// update.
    /// </summary>
    TemplateAuthoringResult Update(ContentRef template, TemplateAuthoringDefinition definition, TemplateAuthoringReorder reorder);
}

/// <summary>Applies a new order to the items below a parent.</summary>
public delegate void TemplateAuthoringReorder(ItemDescriptor parent, int index, IReadOnlyList<ItemDescriptor> ordered);

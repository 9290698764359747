using System;
using Ixrovik.Content;
using Ixrovik.Operations;

namespace Ixrovik.ComponentProviders;

/// <summary>The references component providers take, made from the items the content seam
/// describes, and back.</summary>
public static class ContentItemReferences
{
    /// <summary>The reference of one described item, naming its version; <see langword="null"/>
    /// for no item.</summary>
    public static ContentItemReference? ToContentItemReference(this ContentItemDescriptor? item)
    {
        if (item is null) return null;
        return new ContentItemReference
        {
            Id = item.Id,
            StoreId = item.StoreId,
            Language = item.LanguageName,
            Version = item.Version,
            Name = item.Name,
            Path = item.Path,
            TemplateId = item.TemplateId,
            TemplateName = item.TemplateName,
            ParentId = item.ParentId
        };
    }

    /// <summary>The reference of a page already loaded through the content seam, which a
    /// components provider reads the page's components from.</summary>
    public static ContentItemReference? ToLoadedContentItemReference(this ContentItemDescriptor? item)
        => ToContentItemReference(item);

    /// <summary>The item descriptor a reference names; <see langword="null"/> for no reference.</summary>
    public static ItemDescriptor? ToItemDescriptor(this ContentItemReference? reference)
    {
        if (reference is null) return null;
        return new ItemDescriptor
        {
            Id = reference.Id.ToString(),
            Name = reference.Name,
            Path = reference.Path,
            Version = reference.Version,
            Language = reference.Language,
            Database = reference.DatabaseName
        };
    }
}

using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Extensions.TemplateAuthoring;

/// <summary>An item as template authoring sees it: its reference, its parent, the store's descriptor and where it sits.</summary>
public sealed class TemplateAuthoringItem
{
    /// <summary>Builds the item.</summary>
    /// <exception cref="ArgumentNullException">When <paramref name="reference"/> or <paramref name="descriptor"/> is <see langword="null"/>.</exception>
    public TemplateAuthoringItem(ContentRef reference,
        ContentRef? parent,
        ItemDescriptor descriptor,
        bool isTemplate,
        bool isInTemplateTree)
    {
        // The reference and descriptor are required, but a missing parent is kept as null, because
        // an item need not have one.
        Reference = reference ?? throw new ArgumentNullException(nameof(reference));
        Parent = parent;
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        // The two flags are stored as given; nothing here checks that a template sits in the
        // template tree, or the other way round.
        IsTemplate = isTemplate;
        // The item is immutable once built, so these five values are fixed for its lifetime.
        IsInTemplateTree = isInTemplateTree;
    }

    /// <summary>The content the item names.</summary>
    public ContentRef Reference { get; }

    /// <summary>The item's parent, where it has one.</summary>
    public ContentRef? Parent { get; }

    /// <summary>The store's sight of the content.</summary>
    public ItemDescriptor Descriptor { get; }

    /// <summary>Whether the item is a template.</summary>
    public bool IsTemplate { get; }

    /// <summary>Whether the item sits in the template tree.</summary>
    public bool IsInTemplateTree { get; }
}

/// <summary>One field as the author states it — the kind of field, what feeds it, and how it reads.</summary>
public sealed class TemplateAuthoringField
{
    /// <summary>What the field is called, at its section; the name its rows carry.</summary>
    public string Name { get; set; }

    /// <summary>The kind of field, under its familiar name.</summary>
    public string? Type { get; set; }

    /// <summary>What feeds the editor the field's choices; applies to choice-style fields.</summary>
    public string? Source { get; set; }

    /// <summary>Whether the one value reads in every language.</summary>
    public bool Shared { get; set; }

    /// <summary>Whether the field keeps one value across versions.</summary>
    public bool Unversioned { get; set; }

    /// <summary>The statement a field's value must meet in order to be valid.</summary>
    public string? Validation { get; set; }

    /// <summary>The prompt an author reads above the value.</summary>
    public string? Title { get; set; }

    /// <summary>Help an author reads for the field.</summary>
    public string? ShortDescription { get; set; }

    /// <summary>Where the field sorts among its section's fields; a number, held for Sitecore's reading.</summary>
    public string? SortOrder { get; set; }

    /// <summary>The value a fresh item carries.</summary>
    public string? DefaultValue { get; set; }
}

/// <summary>One band of a definition's fields, in the order the document states them.</summary>
public sealed class TemplateAuthoringSection
{
    /// <summary>What the section is called.</summary>
    public string Name { get; set; }

    /// <summary>Its fields, in the order the document states them.</summary>
    public List<TemplateAuthoringField> Fields { get; set; }
}

/// <summary>Everything an authored template states.</summary>
public sealed class TemplateAuthoringDefinition
{
    /// <summary>The template's display name.</summary>
    public string Name { get; set; }

    /// <summary>The icon the editor shows, if any.</summary>
    public string? Icon { get; set; }

    /// <summary>The ids of its base templates.</summary>
    public List<string> BaseTemplateIds { get; set; }

    /// <summary>Its own fields, in the order the document states them.</summary>
    public List<TemplateAuthoringSection> Sections { get; set; }

    /// <summary>Whether the document calls for standard values.</summary>
    public bool CreateStandardValues { get; set; }

    /// <summary>Whether the run opens the standard values item afterwards.</summary>
    public bool OpenStandardValues { get; set; }
}

/// <summary>An existing template as read from the store.</summary>
public sealed class TemplateAuthoringLoad
{
    /// <summary>The template under study, when it exists and the caller may see it.</summary>
    public ItemDescriptor? Template { get; set; }

    /// <summary>Its parent.</summary>
    public ItemDescriptor? Parent { get; set; }

    /// <summary>The template's name.</summary>
    public string? Name { get; set; }

    /// <summary>Its icon, if any.</summary>
    public string? Icon { get; set; }

    /// <summary>The ids of its base templates.</summary>
    public List<string> BaseTemplateIds { get; set; } = new();

    /// <summary>Its own fields, by section, in the store's reading order.</summary>
    public List<TemplateAuthoringSection> Sections { get; set; } = new();

    /// <summary>Whether it has a standard values item.</summary>
    public bool HasStandardValues { get; set; }
}

/// <summary>How a run ended.</summary>
public sealed class TemplateAuthoringResult
{
    /// <summary>The template, as the store last read it back, when one was made.</summary>
    public ItemDescriptor? Template { get; set; }

    /// <summary>The standard values item, as the store read it, when one was made.</summary>
    public ItemDescriptor? StandardValues { get; set; }
}

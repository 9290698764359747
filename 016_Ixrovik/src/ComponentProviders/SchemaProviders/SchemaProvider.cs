/*
 * Models a page schema as page fields plus placeholders, where each placeholder lists components
 * that may nest placeholders again. It also describes one schema item resolved from content
 * references. SchemaItemModel takes its name and id from the first source and is valid only when
 * at least one source exists.
 */
using Ixrovik.Content;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.ComponentProviders.SchemaProviders;

public class SchemaComponent
{
    public List<SchemaPlaceholder> Placeholders { get; set; }

    public List<SchemaField> Fields { get; set; }

    public string Type { get; set; }

    public string TypeId { get; set; }
}

public class SchemaField
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string Type { get; set; }
}

public class SchemaPlaceholder
{
    public List<SchemaComponent> Components { get; set; } = new List<SchemaComponent>();

    public string Name { get; set; }
}

public class PageSchema
{
    public List<SchemaField> PageFields { get; set; }

    public List<SchemaPlaceholder> Placeholders { get; set; }
}

public class SchemaItemModel
{
    public bool IsValid => Sources.Count > 0;

    /// <summary>
    /// An empty Sources list gives an empty name and Guid.Empty instead of throwing.
    /// </summary>
    public string Name => Sources.FirstOrDefault()?.Name ?? string.Empty;

    public Guid Id => Sources.FirstOrDefault()?.Id ?? Guid.Empty;

    public List<ContentItemReference> Sources { get; set; } = new List<ContentItemReference>();

    public List<Guid> AddFieldIds { get; set; } = new List<Guid>();

    public List<Guid> RemoveFieldIds { get; set; } = new List<Guid>();

    public List<Guid> ComponentTypeIds { get; set; } = new List<Guid>();

    public List<Guid> ApplicablePageTemplateIds { get; set; } = new List<Guid>();

    public string ResolutionMode { get; set; }

    public int ResolutionPriority { get; set; }

    public IEnumerable<Guid> GetAddFieldIds() => AddFieldIds;

    public IEnumerable<Guid> GetRemoveFieldIds() => RemoveFieldIds;

    public IEnumerable<Guid> GetComponentTypeIds() => ComponentTypeIds;

    public IEnumerable<Guid> GetApplicablePageTemplateIds() => ApplicablePageTemplateIds;

    public bool HasApplicablePageTemplates() => ApplicablePageTemplateIds.Count > 0;

    /// <summary>
    /// A blank or whitespace mode falls back to "Override", and any other text is returned trimmed,
    /// so " Merge " becomes "Merge".
    /// </summary>
    public string GetResolutionMode()
    {
        if (!string.IsNullOrWhiteSpace(ResolutionMode))
        {
            return ResolutionMode.Trim();
        }

        return "Override";
    }

    /// <summary>
    /// Compares the trimmed mode to "Merge" ignoring case, so "merge" counts and a blank mode never
    /// does.
    /// </summary>
    public bool IsMergeMode()
    {
        return string.Equals(GetResolutionMode(), "Merge", StringComparison.OrdinalIgnoreCase);
    }

    public int GetResolutionPriority()
    {
        return ResolutionPriority;
    }
}

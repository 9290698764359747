/*
 * Presents one or more schema items as a single schema. Multilist targets are read as a union
 * across all items, and text fields as the first non-blank value in item order. Item, Name, Id and
 * Database come from the first item, so item order decides which values win. Read failures on an
 * individual item are swallowed so the remaining items are still consulted. Instances are created
 * through FromItem, FromItems or the implicit conversion, which return null for null or empty
 * input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Utils;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.ComponentProviders.SchemaProviders;

public partial class SchemaItemModel
{
    private readonly List<Item> _schemaItems;

    private SchemaItemModel(IEnumerable<Item> schemaItems)
    {
        // Null entries are removed and a null sequence becomes empty, which makes IsValid false.
        _schemaItems = schemaItems?.Where(x => x != null).ToList() ?? new List<Item>();
    }

    public Item Item => _schemaItems.FirstOrDefault();
    public IReadOnlyList<Item> Items => _schemaItems;

    public bool IsValid => _schemaItems.Any();

    public string Name => Item?.Name ?? string.Empty;
    public ID Id => Item?.ID;
    public Database Database => Item?.Database;

    private IEnumerable<ID> GetMultiListTargetIds(string fieldName)
    {
        // The set removes IDs repeated across items, and its enumeration order is not guaranteed.
        var ids = new HashSet<ID>();

        foreach (var schemaItem in _schemaItems)
        {
            try
            {
                foreach (var id in FieldUtils.GetMultiListTargetIds(schemaItem, fieldName))
                {
                    ids.Add(id);
                }
            }
            catch
            {
            }
        }

        return ids;
    }

    public IEnumerable<ID> GetAddFieldIds()
    {
        return GetMultiListTargetIds("Add Fields");
    }

    public IEnumerable<ID> GetRemoveFieldIds()
    {
        return GetMultiListTargetIds("Remove Fields");
    }

    public IEnumerable<ID> GetComponentTypeIds()
    {
        return GetMultiListTargetIds("Component Types");
    }

    public IEnumerable<ID> GetApplicablePageTemplateIds()
    {
        return GetMultiListTargetIds("Applicable Page Templates");
    }

    public bool HasApplicablePageTemplates()
    {
        // The check covers all items, so in a merged model a single item that lists templates
        // makes the whole model restricted.
        return GetApplicablePageTemplateIds().Any();
    }

    public bool AppliesToTemplate(ID pageTemplateId)
    {
        if (!_schemaItems.Any() || ID.IsNullOrEmpty(pageTemplateId))
        {
            return false;
        }

        foreach (var schemaItem in _schemaItems)
        {
            // Items without a database are skipped because the inheritance check needs one.
            if (schemaItem?.Database == null)
            {
                continue;
            }

            try
            {
                var allowedTemplateIds = FieldUtils.GetMultiListTargetIds(schemaItem, "Applicable Page Templates");

                if (allowedTemplateIds == null || allowedTemplateIds.Count == 0)
                {
                    continue;
                }

                // Returns true as soon as any listed template passes ItemUtils.InheritsFrom for
                // the page template in that item's database.
                if (allowedTemplateIds.Any(templateId => ItemUtils.InheritsFrom(templateId, pageTemplateId, schemaItem.Database)))
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    public string GetFieldValue(string fieldName)
    {
        if (!_schemaItems.Any())
        {
            return string.Empty;
        }

        foreach (var schemaItem in _schemaItems)
        {
            try
            {
                var value = schemaItem[fieldName];
                // Whitespace-only values count as absent, so the next item is consulted.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            catch
            {
            }
        }

        return string.Empty;
    }

    public string GetResolutionMode()
    {
        var mode = GetFieldValue("Resolution Mode");
        // A blank mode defaults to "Override" and other values are trimmed, so " merge " makes
        // IsMergeMode true.
        return string.IsNullOrWhiteSpace(mode) ? "Override" : mode.Trim();
    }

    public bool IsMergeMode()
    {
        return string.Equals(GetResolutionMode(), "Merge", StringComparison.OrdinalIgnoreCase);
    }

    public int GetResolutionPriority()
    {
        var value = GetFieldValue("Resolution Priority");
        // Blank or non-numeric text gives 0; for example "10" gives 10 and "high" gives 0.
        return int.TryParse(value, out var priority) ? priority : 0;
    }

    public static SchemaItemModel FromItem(Item item)
    {
        if (item == null)
            return null;

        return new SchemaItemModel(item);
    }

    public static SchemaItemModel FromItems(IEnumerable<Item> items)
    {
        var list = items?.Where(x => x != null).ToList();
        if (list == null || !list.Any())
            return null;

        return new SchemaItemModel(list);
    }

    /// <summary>
    /// Lets an Item be used where a model is expected; a null item converts to a null model.
    /// </summary>
    public static implicit operator SchemaItemModel(Item item)
    {
        return FromItem(item);
    }
}

/*
 * Adds one insert option to the pipeline arguments for each master that Masters.GetMasters returns
 * for the parent item. Each option is grouped under "Templates" and carries its icon, its layout
 * flag and whether it is a command template.
 */
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Masters;

namespace Ixrovik.InsertOptions;

public class MastersInsertOptionsProcessor
{
    /// <summary>
    /// Each master's own template ID is compared against this ID to set IsCommandTemplate.
    /// </summary>
    private static readonly ID CommandTemplateInsertOptionTemplateId = ID.Parse("{B2613CC1-A748-46A3-A0DB-3774574BD339}");
    public void Process(GetInsertOptionsArgs args)
    {
        if (args?.Parent == null)
            return;

        var mastersItems = Masters.GetMasters(args.Parent);

        foreach (var uiMastersItem in mastersItems)
        {
            args.Options.Add(new InsertOptionDto
            {
                TypeId = uiMastersItem.ID.Guid,
                Name = uiMastersItem.Name,
                Icon = Helper.GetItemIcon(uiMastersItem),
                Group = "Templates",
                HasLayout = HasLayout(uiMastersItem),
                IsCommandTemplate = uiMastersItem.TemplateID == CommandTemplateInsertOptionTemplateId,
                Action = null!
            });
        }
    }

    /// <summary>
    /// Branches and templates count as having a layout when their standard values set one. A
    /// missing standard values item, or any other kind of item, gives false.
    /// </summary>
    private static bool HasLayout(Item item)
    {
        if (item.TemplateID == TemplateIDs.BranchTemplate)
        {
            return ((BranchItem)item).StandardValues?.Visualization.Layout != null;
        }

        if (item.TemplateID == TemplateIDs.Template)
        {
            return ((TemplateItem)item).StandardValues?.Visualization.Layout != null;
        }

        return false;
    }
}

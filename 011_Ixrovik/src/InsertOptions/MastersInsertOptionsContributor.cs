/*
 * Adds one Templates option for each insert option the structure reads return for the parent item,
 * with icon and thumbnail URLs resolved through the same reads.
 */
using System.Collections.Generic;
using Ixrovik.Operations;

namespace Ixrovik.InsertOptions;

public class MastersInsertOptionsContributor : IInsertOptionsContributor
{
    public int Order => 100;

    public void Contribute(Ixrovik.Content.ContentItemDescriptor parent, List<InsertOptionDto> options)
    {
        if (parent == null || options == null)
        {
            return;
        }

        // A parent without a language name falls back to its store's default locale, so insert
        // options are still looked up in some locale.
        var anchorLocale = string.IsNullOrWhiteSpace(parent.LanguageName)
            ? ContractStructureReads.DefaultLocaleOf(parent.StoreId)
            : parent.LanguageName;

        // A null result adds nothing. Options built here leave Action null and set no compatible
        // type ids.
        var inserts = ContractStructureReads.InsertOptionsOf(parent.StoreId, parent.Id, anchorLocale);
        if (inserts == null)
        {
            return;
        }

        foreach (var insert in inserts)
        {
            options.Add(new InsertOptionDto
            {
                TypeId = insert.TypeKey,
                Name = insert.DisplayName,
                Icon = ContractStructureReads.AppearanceIconUrl(insert.Icon, false),
                Thumbnail = ContractStructureReads.AppearanceThumbnailUrl(parent.StoreId, insert.Thumbnail, null, null),
                Group = "Templates",
                HasLayout = insert.HasLayout,
                IsCommandTemplate = insert.IsCommandTemplate,
                Command = insert.Command,
                Action = null
            });
        }
    }
}

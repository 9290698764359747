/*
 * Builds the list of text-edit prompts from the child items of a settings item, reading each
 * child's label, icon and instruction in the current language. With no settings item it returns an
 * empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Settings;

public class AiTextEditSettingsConfiguration : SettingsConfiguration
{
    public AiTextEditSettingsConfiguration(Item aiTextEditSettingsItem, Language currentLanguage, ITraceLog traceLog)
        : base(aiTextEditSettingsItem, currentLanguage, traceLog) { }

    public List<AiTextEditPromptDto> GetPrompts()
    {
        if (SettingsItem == null)
            return new List<AiTextEditPromptDto>();

        return SettingsItem.Children
            .Select(x =>
            {
                var svgIcon = SettingsFieldReader.GetFieldValue(x, "SVG Icon", CurrentLanguage);
                // The SVG Icon field wins when it has non-whitespace content; otherwise the Icon
                // field is used as read, even if it is blank too.
                var icon = !string.IsNullOrWhiteSpace(svgIcon) ? svgIcon : SettingsFieldReader.GetFieldValue(x, "Icon", CurrentLanguage);
                return new AiTextEditPromptDto
                {
                    Id = x.ID.ToString(),
                    Label = SettingsFieldReader.GetFieldValue(x, "Label", CurrentLanguage),
                    Icon = icon,
                    Instruction = SettingsFieldReader.GetFieldValue(x, "Instruction", CurrentLanguage)
                };
            })
            .ToList();
    }
}

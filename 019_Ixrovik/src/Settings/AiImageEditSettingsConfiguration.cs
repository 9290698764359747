/*
 * Reads the "Agent Profile" field of a settings item and returns it as a Guid, or null when the
 * field is empty or not a valid ID.
 */
using Sitecore.Data.Items;
using Sitecore.Globalization;
using System;

namespace Ixrovik.Settings
{
    public class AiImageEditSettingsConfiguration : SettingsConfiguration
    {
        public AiImageEditSettingsConfiguration(Item aiImageEditSettingsItem, Language currentLanguage, ITraceLog traceLog)
            : base(aiImageEditSettingsItem, currentLanguage, traceLog) { }

        public Guid? GetAgentProfileId()
        {
            var val = GetFieldValue("Agent Profile");
            if (string.IsNullOrEmpty(val)) return null;
            // A non-empty value that fails to parse as an ID also yields null instead of throwing.
            if (Sitecore.Data.ID.TryParse(val, out var id))
            {
                return id.Guid;
            }
            return null;
        }
    }
}

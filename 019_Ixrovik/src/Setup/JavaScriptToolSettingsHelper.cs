/*
 * Locates JavaScript tool items in the content tree and supplies their defaults. The settings root
 * is the first settings item under the database root, and the Scripts folder is reached through
 * its "Ai Tools" child. Any missing step in that chain gives null. A tool item counts only if it
 * has the tool template and lies at or under that Scripts folder.
 */
using System;
using System.Linq;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.Setup
{
    internal static class JavaScriptToolSettingsHelper
    {
        public static readonly ID JavaScriptToolTemplateId = ID.Parse("{9824E63B-B319-467B-BE47-604B111F626F}");
        public const string JavaScriptToolTemplateName = "JavaScript Tool";
        /// <summary>
        /// Both the agent manager and the context builder compare profile names against this value,
        /// ignoring case.
        /// </summary>
        public const string JavaScriptToolAssistantProfileName = "JavaScript Tool Assistant";
        public const string JavaScriptToolAuthoringSkillName = "JavaScript Tool Authoring";
        /// <summary>
        /// The context builder sets this as the active workspace for every enriched tool assistant
        /// context.
        /// </summary>
        public const string SettingsWorkspaceName = "settings";

        public static Item GetSettingsRootItem(IxrovikSettings ixrovikSettings, Database database = null)
        {
            // Uses master when no database is given.
            var targetDatabase = database ?? Factory.GetDatabase("master");
            var rootItem = targetDatabase?.GetRootItem();
            return ixrovikSettings?.GetIxrovikSettingsItems(rootItem)?.FirstOrDefault();
        }

        public static Item GetAiToolsFolder(IxrovikSettings ixrovikSettings, Database database = null)
        {
            var settings = GetSettingsRootItem(ixrovikSettings, database);
            return settings?.Children["Ai Tools"];
        }

        public static Item GetScriptsFolder(IxrovikSettings ixrovikSettings, Database database = null)
        {
            var aiToolsFolder = GetAiToolsFolder(ixrovikSettings, database);
            return aiToolsFolder?.Children["Scripts"];
        }

        /// <summary>
        /// Returns null for an empty ID, a missing item, an item with another template, or an item
        /// outside the Scripts folder. If the Scripts folder itself cannot be found, every item
        /// gets null.
        /// </summary>
        public static Item GetJavaScriptToolItem(IxrovikSettings ixrovikSettings, Guid javaScriptToolId, Database database = null)
        {
            if (javaScriptToolId == Guid.Empty) return null;

            var targetDatabase = database ?? Factory.GetDatabase("master");
            var item = targetDatabase?.GetItem(new ID(javaScriptToolId));
            var scriptsFolder = GetScriptsFolder(ixrovikSettings, targetDatabase);
            if (!IsJavaScriptToolItem(item) || !IsDescendantOrSelf(item, scriptsFolder))
            {
                return null;
            }

            return item;
        }

        public static bool IsJavaScriptToolItem(Item item)
        {
            return item != null && item.TemplateID == JavaScriptToolTemplateId;
        }

        public static bool IsDescendantOrSelf(Item item, Item root)
        {
            if (item == null || root == null) return false;
            // The "/" appended to the root path stops sibling name prefixes from matching, so
            // ".../Scripts2/a" is not inside ".../Scripts". Paths are compared ignoring case.
            return item.ID == root.ID ||
                   item.Paths.FullPath.StartsWith(
                       root.Paths.FullPath + "/",
                       StringComparison.InvariantCultureIgnoreCase);
        }

        public static string GetDefaultSchema()
        {
            // Returns a JSON object schema with no properties and nothing required, so a new tool
            // takes no arguments.
            return "{\n  \"type\": \"object\",\n  \"properties\": {},\n  \"required\": []\n}";
        }

        public static string GetDefaultScript()
        {
            // The starter script explains vars and tools.call and returns null.
            return "// vars contains the arguments defined by the Schema field.\n// Use await tools.call(\"tool-name\", { ... }) to invoke other tools.\nreturn null;";
        }
    }
}

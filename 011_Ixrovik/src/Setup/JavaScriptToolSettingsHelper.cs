/*
 * Shared identifiers for JavaScript tool settings items and their assistant, plus default schema
 * and script text for a new tool.
 */
using System;

namespace Ixrovik.Setup
{
    public static class JavaScriptToolSettingsHelper
    {
        /// <summary>
        /// The manager and the context builder compare an item's TemplateId with this value to
        /// accept it as a JavaScript tool.
        /// </summary>
        public static readonly Guid JavaScriptToolTemplateId = new Guid("9824E63B-B319-467B-BE47-604B111F626F");
        internal const string JavaScriptToolTemplateName = "JavaScript Tool";
        internal const string JavaScriptToolAssistantProfileName = "JavaScript Tool Assistant";
        internal const string JavaScriptToolAuthoringSkillName = "JavaScript Tool Authoring";

        public const string SettingsWorkspaceName = "settings";

        internal static string GetDefaultSchema()
        {
            // An object schema with no properties and nothing required, so the tool takes no
            // arguments.
            return "{\n" +
                   "  \"type\": \"object\",\n" +
                   "  \"properties\": {},\n" +
                   "  \"required\": []\n" +
                   "}";
        }

        internal static string GetDefaultScript()
        {
            // The default body only returns null.
            return "// vars contains the arguments defined by the Schema field.\n" +
                   "// Use await tools.call(\"tool-name\", { ... }) to invoke other tools.\n" +
                   "return null;";
        }
    }
}

/*
 * Holds the Sitecore IDs of templates and fields that the module looks up by ID. Each ID is parsed
 * once, from a constant GUID string, when the class is first used. After that it is shared
 * read-only by every caller in the assembly.
 */
using Sitecore.Data;

namespace Ixrovik
{
    /// <summary>
    /// The class is internal, so only code in this assembly can reach these IDs. All of its state
    /// is the static readonly fields below, and none of them can be reassigned after type
    /// initialization.
    /// </summary>
    internal class Ids
    {
        public static readonly ID AiGeneratorTemplateId = ID.Parse("{3542D9CC-2106-4886-A03E-4E70822A5D18}");
        public static readonly ID AiGeneratorParameterTemplateId = ID.Parse("{B8F1A1E2-3C4D-4A5B-9E8F-1D2C3E4F5A6B}");
        public static readonly ID AiGeneratorParameterOptionTemplateId = ID.Parse("{C9A2B3D4-4E5F-5B6C-AF9A-2E3D4F5A6B7C}");
        /// <summary>
        /// Lowercase hex parses to the same ID as uppercase, because GUID parsing ignores case.
        /// Mixed casing across these entries changes nothing when they are compared.
        /// </summary>
        public static readonly ID AiProfileTemplateId = ID.Parse("{f48ba99b-5156-46bd-b158-50e64c55509f}");
        public static readonly ID RichTextToolbarTemplateId = ID.Parse("{0E0DA701-BC94-4855-A0C3-92063E64BA1F}");
        public static readonly ID RichTextToolbarDividerTemplateId = ID.Parse("{7BEF6918-EFF5-48DB-937F-914BD2EEB15D}");
        public static readonly ID FolderTemplateId = ID.Parse("{A87A00B1-E6DB-45AB-8B54-636FEC3B5523}");
        public static readonly ID AiTokenModelTemplateId = ID.Parse("{D2E3F4A5-4B5C-5C6D-BF0B-3E4F5A6B7C8E}");
        public static readonly ID AiTokenModelsTemplateId = ID.Parse("{E5F6A7B8-9C0D-1E2F-3A4B-5C6D7E8F9A0B}");
        public static readonly ID AiToolTemplateId = ID.Parse("{A2E8A0D9-7B1F-4D1A-A2D8-8F3EA6D6F0B1}");
        public static readonly ID AiToolsTemplateId = ID.Parse("{7E3F9D9D-8E84-4E57-B12E-6E9C99D4FD11}");
        public static readonly ID ReviewerMappingTemplateId = ID.Parse("{92b72677-8490-49be-8ee5-747771966445}");
        public static readonly ID ReviewerMappingsFolderTemplateId = ID.Parse("{1e56b58f-f627-493f-acd7-362134512b1b}");
        public static readonly ID ReviewerMappingTargetSubtreeFieldId = ID.Parse("{30248651-2f30-43c2-9630-c3b7cdb6e54e}");
        public static readonly ID ReviewerMappingReviewerSettingsFieldId = ID.Parse("{7faa5c29-b297-4faa-9f65-73208eeaf704}");
        public static readonly ID ReviewAgentProfilesFieldId = ID.Parse("{e6a3ac2f-d896-44de-91e2-e9adfdcb3d17}");
    }
}

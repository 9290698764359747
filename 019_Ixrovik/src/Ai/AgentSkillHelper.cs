using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Ixrovik.Models;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Labels the source of a skill in the all-sources landscape for the admin view.
    /// </summary>
    public enum SkillSourceCategory
    {
        /// <summary>Platform baseline — currently Context C (AvatarCreation).</summary>
        PlatformDefault,
        /// <summary>Project essential — currently Context D (KnowledgebaseConstruction).</summary>
        ProjectEssential,
        /// <summary>Project folder — convention-owned, SITECORE_PROJECT_FOLDER/skills/.</summary>
        ProjectFolder,
        /// <summary>Sitecore / user-defined Skill Definitions item (pool.skillDefinitions).</summary>
        Custom
    }

    // ------------------------------------------------------------------
    // Skill categories
    // ------------------------------------------------------------------

    /// <summary>
    /// Identifies the category a skill belongs to for enable/disable purposes.
    /// </summary>
    public enum SkillCategory
    {
        /// <summary>Built-in Ixrovik skills (e.g. Avatar Creation).</summary>
        Builtin,
        /// <summary>Project skills folder files (admin-managed).</summary>
        Project,
        /// <summary>Additional instructions provided by content authors via rendering parameters.</summary>
        AdditionalInstructions
    }

    /// <summary>
    /// Composite identifier for a skill.  For project file skills
    /// this is <c>Project/{definitionItemPath}/{fileRelativePath}</c>.
    /// For built-in and author-configured skills it is the skill name.
    /// </summary>
    public class SkillIdentifier
    {
        public SkillCategory Category { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Returns a non-null path component for project skills,
        /// or null for builtin / author-configured skills.
        /// </summary>
        public string RelativePath => Category == SkillCategory.Project ? Name : null;

        /// <summary>
        /// Serialises this identifier to a cache-key string (no separator – caller joins with ",").
        /// Format: <c>P:{name}</c> for project, <c>N:{name}</c> for builtin/author.
        /// </summary>
        public string ToCacheString()
        {
            switch (Category)
            {
                case SkillCategory.Project:
                    return $"P:{Name}";
                default:
                    return $"N:{Name}";
            }
        }
    }

    // ------------------------------------------------------------------
    // Project-skill reference (stored on the rendering item)
    // ------------------------------------------------------------------

    /// <summary>
    /// Represents a reference to a project skill file stored on the Definition item.
    /// This is the canonical serialisable form — <see cref="ProjectSkillFileInfo"/> and
    /// <see cref="AgentSkillFileInfo"/> are the runtime-enriched forms.
    /// Shared across multiple SessionDefinitions pointing to the same project.
    /// </summary>
    public class SkillFileReference
    {
        /// <summary>Sitecore item ID of the Skill Definition Item that owns this reference.</summary>
        public string SkillDefinitionId { get; set; }

        /// <summary>Sitecore item ID of the Sitecore Project Item that owns the referenced file.</summary>
        public string ProjectId { get; set; }

        /// <summary>Path to the file relative to the project folder (forward slashes).</summary>
        public string RelativePath { get; set; }

        public override bool Equals(object obj)
        {
            return obj is SkillFileReference r
                && r.SkillDefinitionId == SkillDefinitionId
                && r.ProjectId == ProjectId
                && r.RelativePath == RelativePath;
        }

        public override int GetHashCode() =>
            HashCode.Combine(SkillDefinitionId, ProjectId, RelativePath);
    }

    /// <summary>
    /// An available project skill across all projects/definitions.
    /// </summary>
    public class AvailableProjectSkill
    {
        public string DefinitionId { get; set; }
        public string DefinitionName { get; set; }

        public string ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectFolder { get; set; }

        public string RelativePath { get; set; }
        public string FileName { get; set; }

        /// <summary>
        /// Composite display label: "DefinitionName / ProjectName / FileName"
        /// </summary>
        public string DisplayLabel => $"{DefinitionName} / {ProjectName} / {FileName}";
    }

    /// <summary>
    /// A project file to be loaded as a project skill.
    /// </summary>
    public class ProjectSkillReference
    {
        /// <summary>
        /// The Sitecore item ID of the rendering that references this skill.
        /// </summary>
        public string RenderingItemId { get; set; }

        /// <summary>
        /// Path to the file relative to the project folder.
        /// </summary>
        public string RelativePath { get; set; }
    }

    /// <summary>
    /// Resolved info about a project skill file on disk.
    /// </summary>
    public class ProjectSkillFileInfo
    {
        /// <summary>
        /// The skill reference (rendering item + relative path) this was resolved from.
        /// </summary>
        public ProjectSkillReference Reference { get; set; }

        /// <summary>
        /// Absolute path on disk to the file.
        /// </summary>
        public string AbsolutePath { get; set; }

        /// <summary>
        /// The source definition name (for logging).
        /// </summary>
        public string SourceName { get; set; }
    }

    // ------------------------------------------------------------------
    // Enriched runtime data returned by AgentOrchestrator
    // ------------------------------------------------------------------

    /// <summary>
    /// Combined view of skills enabled for an agent: IDs plus resolved metadata.
    /// </summary>
    public class AgentSkillData
    {
        /// <summary>
        /// All resolved built-in (system) skill names.
        /// </summary>
        public List<string> EnabledBuiltinNames { get; set; }

        /// <summary>
        /// Resolved project file skills (enabled by agent + found on this agent's ProjectId).
        /// </summary>
        public List<ResolvedProjectSkillFile> EnabledProjectSkills { get; set; }

        /// <summary>
        /// All builtin skill names currently disabled for this agent.
        /// </summary>
        public List<string> DisabledBuiltinNames { get; set; }

        /// <summary>
        /// All project skills currently disabled for this agent.
        /// </summary>
        public List<ResolvedProjectSkillFile> DisabledProjectSkills { get; set; }

        /// <summary>
        /// Default fully-enabled skill set (all built-ins + project skills with prompt contribution enabled).
        /// </summary>
        public List<string> DefaultSkillIds { get; set; }

        /// <summary>
        /// Names of built-in skills that are present in the Skill Definitions item.
        /// </summary>
        public List<string> KnownBuiltinNames { get; set; }

        /// <summary>
        /// Project skill display labels ("DefinitionName / ProjectName / FileName") that are
        /// present in the project skills folder.  Uniquely identifies a skill including its source.
        /// </summary>
        public List<string> KnownProjectSkillRelativePaths { get; set; }
    }

    /// <summary>
    /// Enriched metadata for a builtin skill file (frontmatter parsed + paths).
    /// </summary>
    public class AgentSkillFileInfo
    {
        public List<string> IncludePaths { get; set; }
        public List<string> RequiredSkillNames { get; set; }
        public string PrimaryInstructionsPath { get; set; }
        public string ApplicableTemplateIdsCsv { get; set; }
    }

    /// <summary>
    /// Resolved project file skill ready for the AI prompt.
    /// </summary>
    public class ResolvedProjectSkillFile
    {
        /// <summary>
        /// Composite skill identifier (Category + Name).  For project skills Name = RelativePath.
        /// </summary>
        public SkillIdentifier SkillIdentifier { get; set; }

        public string DefinitionId { get; set; }
        public string ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectFolder { get; set; }
        public string RelativePath { get; set; }
        public string AbsolutePath { get; set; }
        public string DisplayName { get; set; }
    }

    // ------------------------------------------------------------------
    // Built-in skill initializer interface
    // ------------------------------------------------------------------

    /// <summary>
    /// Initializer for a builtin (system) skill that owns its "enabled" state and
    /// can reset itself.
    /// </summary>
    public interface IBuiltinSkillInitializer
    {
        /// <summary>
        /// The exact skill name as stored in the <c>Skill Definitions</c> item.
        /// </summary>
        string SkillName { get; }

        /// <summary>
        /// Whether this skill should be active for a newly-initialised agent.
        /// </summary>
        bool InitiallyEnabled { get; }

        /// <summary>
        /// Resets this agent's skill state to defaults.
        /// Called when the avatar or knowledge base is deleted.
        /// </summary>
        Task ResetStateAsync(Ixrovik.Agents.IAgentRepository agentRepo, Guid agentId);

        /// <summary>
        /// Performs a skill-specific action based on the provider's decision.
        /// </summary>
        Task PerformAction(Ixrovik.Agents.IAgentRepository agentRepo, Ixrovik.Operations.EditService editService,
            Ixrovik.Agents.IAgentProvider agentProvider, Guid agentId);
    }
}

/*
 * Kebab-case names for the 37 settings areas, all distinct. Settings document stores and codecs
 * take an area as a plain string, so these constants keep callers from spelling the names
 * differently.
 */
namespace Ixrovik.Settings.Sql;

public static class SettingsAreas
{
	public const string License = "license";
	public const string RootSettings = "root-settings";
	public const string AiProviders = "ai-providers";
	public const string AiModels = "ai-models";
	public const string McpServers = "mcp-servers";
	public const string SearchSettings = "search-settings";
	public const string ReviewsSettings = "reviews-settings";
	public const string TranslationSettings = "translation-settings";
	/// <summary>
	/// The single configuration and the individual commands get separate areas, just as
	/// ICustomCommandsStore splits Get and Update from the per-command methods.
	/// </summary>
	public const string CustomCommandsConfig = "custom-commands-config";
	public const string CustomCommands = "custom-commands";
	public const string ContentSchemas = "content-schemas";
	public const string TreeIndicators = "tree-indicators";
	public const string ProjectTemplates = "project-templates";
	public const string AgentSkills = "agent-skills";
	public const string AgentTools = "agent-tools";
	public const string AgentProfiles = "agent-profiles";
	public const string AgentSettingsFolders = "agent-settings-folders";
	public const string Workspaces = "workspaces";
	public const string HomeQuickActions = "home-quick-actions";
	public const string SamplePrompts = "sample-prompts";
	public const string TranslationProviders = "translation-providers";
	/// <summary>
	/// Groups and mappings are separate areas, in line with the two halves of
	/// IReviewerSettingsStore.
	/// </summary>
	public const string ReviewerGroups = "reviewer-groups";
	public const string ReviewerMappings = "reviewer-mappings";
	public const string PageWizardMappings = "page-wizard-mappings";
	public const string TextCompletion = "text-completion";
	public const string TemplateBuilder = "template-builder";
	public const string SystemMigrations = "system-migrations";
	public const string AiTextEdit = "ai-text-edit";
	public const string AiImageEdit = "ai-image-edit";
	public const string AiGenerators = "ai-generators";
	public const string CommentTags = "comment-tags";
	public const string AiQuotas = "ai-quotas";
	public const string PublicSites = "public-sites";
	/// <summary>
	/// Access settings and static clients are separate areas, in line with
	/// IMcpAccessSettingsStore's split between Get and Update and the static client methods.
	/// </summary>
	public const string McpAccess = "mcp-access";
	public const string McpStaticClients = "mcp-static-clients";
	public const string AgentCmsGuidance = "agent-cms-guidance";
	public const string GoogleSearch = "google-search";
}

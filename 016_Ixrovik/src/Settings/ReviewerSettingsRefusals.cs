/*
 * Kebab-case string refusal codes for reviewer groups, reviewers and mappings. Callers compare
 * these values as plain strings.
 */
namespace Ixrovik.Settings;

// Refusal codes for the reviewer-settings operations (CRUD and mapping resolution).
public static class ReviewerSettingsRefusals
{
	/// <summary>
	/// Three group name codes separate a missing name, a malformed one and one already taken.
	/// </summary>
	public const string GroupNameRequired = "group-name-required";
	public const string GroupNameInvalid = "group-name-invalid";
	public const string GroupNameTaken = "group-name-taken";
	public const string GroupNotFound = "group-not-found";
	public const string ReviewerNameRequired = "reviewer-name-required";
	public const string ReviewerEmailInvalid = "reviewer-email-invalid";
	public const string ReviewerEmailDuplicate = "reviewer-email-duplicate";
	public const string TooManyReviewers = "too-many-reviewers";
	/// <summary>
	/// Five mapping codes separate a missing or unknown store, a missing target, a duplicate and an
	/// absent mapping.
	/// </summary>
	public const string MappingStoreRequired = "mapping-store-required";
	public const string MappingStoreUnknown = "mapping-store-unknown";
	public const string MappingTargetRequired = "mapping-target-required";
	public const string MappingExists = "mapping-exists";
	public const string MappingNotFound = "mapping-not-found";
	/// <summary>
	/// Same string as RootSettingsRefusals.AgentProfileUnknown, so the value alone does not show
	/// which settings area refused.
	/// </summary>
	public const string AgentProfileUnknown = "agent-profile-unknown";
	public const string SettingsMissing = "settings-missing";
}

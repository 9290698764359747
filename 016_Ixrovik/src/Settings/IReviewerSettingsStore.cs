/*
 * Reviewer groups keyed by Guid, and reviewer mappings. Group reads take an optional language, and
 * one group can be set as the default.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface IReviewerSettingsStore
{
	ReviewerGroupConfig GetGroup(Guid groupId, string language = null);
	ReviewerGroupConfig GetDefaultGroup(string language = null);
	IReadOnlyList<ReviewerMappingConfig> GetMappings();
	IReadOnlyList<ReviewerGroupConfig> GetGroups();
	Guid CreateGroup(ReviewerGroupConfig group);
	void UpdateGroup(ReviewerGroupConfig group);
	void DeleteGroup(Guid groupId);
	/// <summary>
	/// Unlike the other group methods, this one takes a whole group rather than a Guid.
	/// </summary>
	void SetDefaultGroup(ReviewerGroupConfig group);
	Guid AddMapping(ReviewerMappingConfig mapping);
	void RemoveMapping(Guid mappingId);
}

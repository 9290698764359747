/*
 * Reads, inserts and purges mutation records inside a caller-supplied unit of work. TryInsert
 * reports success as a bool, and DeleteTerminalOlderThan returns an int for a DateTimeOffset
 * cutoff.
 */
using System;

namespace Ixrovik.Settings.Sql;

public interface IAgentSettingsMutationStore
{
	AgentSettingsMutationRecord Get(ISettingsUnitOfWork unitOfWork, Guid mutationId);

	bool TryInsert(ISettingsUnitOfWork unitOfWork, AgentSettingsMutationRecord record);

	int DeleteTerminalOlderThan(ISettingsUnitOfWork unitOfWork, DateTimeOffset cutoff);
}

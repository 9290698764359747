/*
 * Status of an agent settings mutation: pending, done or failed.
 */
namespace Ixrovik.Settings.Sql;

public enum AgentSettingsMutationStatus
{
	Pending,
	Done,
	Failed
}

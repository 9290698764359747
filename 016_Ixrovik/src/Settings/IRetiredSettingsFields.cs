/*
 * Answers whether a named field within a given settings area is retired.
 */
namespace Ixrovik.Settings;

public interface IRetiredSettingsFields
{
	bool IsRetired(string area, string fieldName);
}

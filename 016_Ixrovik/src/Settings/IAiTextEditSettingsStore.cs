/*
 * Exposes only a getter for the AI text edit settings; no update is offered here.
 */
namespace Ixrovik.Settings;

public interface IAiTextEditSettingsStore
{
	AiTextEditSettings Get();
}

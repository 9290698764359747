/*
 * Exposes only a getter for the AI image edit settings; no update is offered here.
 */
namespace Ixrovik.Settings;

public interface IAiImageEditSettingsStore
{
	AiImageEditSettings Get();
}

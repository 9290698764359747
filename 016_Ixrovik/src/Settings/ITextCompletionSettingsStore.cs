/*
 * Exposes only a getter for the text completion settings; no update is offered here.
 */
namespace Ixrovik.Settings;

public interface ITextCompletionSettingsStore
{
	TextCompletionSettings Get();
}

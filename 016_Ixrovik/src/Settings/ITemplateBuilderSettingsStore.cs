/*
 * Exposes only a getter for the template builder settings; no update is offered here.
 */
namespace Ixrovik.Settings;

public interface ITemplateBuilderSettingsStore
{
	TemplateBuilderSettings Get();
}

namespace Ixrovik.Settings;

/// <summary>One stored page wizard mapping, read as a whole from the page-wizard-mappings area.</summary>
public class PageWizardMappingConfig
{
}

/*
 * Supplies a credential connection-string name and a settings revision string.
 */
namespace Ixrovik.Analytics;

public interface IGoogleAnalyticsSettingsSource
{
    string GetCredentialConnectionStringName();
    string GetRevision();
}

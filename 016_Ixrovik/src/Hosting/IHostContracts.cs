/*
 * Host-facing contracts: how the editor frontend is served, sinks for maintenance and write
 * failures, connection strings, settings lookup and mail sending.
 */
using System.Net.Mail;

namespace Ixrovik.Hosting;

public enum EditorFrontendServingMode
{
    StaticFiles,
    DevelopmentServer,
}

public interface IContentMaintenanceFeedback
{
    void Report(ContentMaintenanceFailure failure);
}

public interface IContentWriteFeedback
{
    void WriteFailed(ContentWriteFailure failure);
}

public interface IHostConnectionStringCatalog
{
    IEnumerable<KeyValuePair<string, string>> GetConnectionStrings();
}

public interface IHostSettings
{
    string InstanceName { get; }
    string DataFolder { get; }
    string GetSetting(string name);
    /// <summary>
    /// The bool and int lookups take a caller default, while GetSetting and GetConnectionString
    /// take none.
    /// </summary>
    bool GetBoolSetting(string name, bool defaultValue);
    int GetIntSetting(string name, int defaultValue);
    string GetConnectionString(string name);
}

public interface IMailSender
{
    void Send(MailMessage message);
}

/*
 * Plain data carriers for the system status: a message with text, code and severity, and a status
 * that bundles those messages with settings, setup and site flags.
 */
using System.Collections.Generic;

namespace Ixrovik
{
    public class StatusMessage
    {
        public string Message { get; set; }
        public string Code { get; set; }
        public string Severity { get; set; }
    }

    public class SystemStatus
    {
        public List<StatusMessage> Messages { get; set; }
        public bool SettingsExist { get; set; }
        public bool SetupComplete { get; set; }
        public string CurrentSiteName { get; set; }
        public bool ShellSiteResolved { get; set; }
    }
}

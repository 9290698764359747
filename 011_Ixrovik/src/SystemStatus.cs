/*
 * Data-only status objects that report setup state, settings backend state and database
 * diagnostics, with no behavior beyond defaults.
 */
using System.Collections.Generic;

namespace Ixrovik
{
	/// <summary>Non-secret SQL diagnostics for the active Configuration ConnectionString.</summary>
	public class IxrovikDatabaseStatus
	{
		public string ConnectionStringName { get; set; }
		public string DatabaseName { get; set; }
		public string ServerName { get; set; }
	}

	public class SettingsBackendStatus
	{
		public string Kind { get; set; }
		public string Phase { get; set; }
		public long Epoch { get; set; }
		public bool Fenced { get; set; }
		public bool Ambiguous { get; set; }
		public string Floor { get; set; }
		public string Marker { get; set; }
		public string Reason { get; set; }
		public int FenceProtocol { get; set; }
		public string CutoverReady { get; set; }
		public string DefaultsChecksum { get; set; }
		public bool GuardArmed { get; set; }
	}

	public class StatusMessage
	{
		public string Message { get; set; }
		public string Code { get; set; }
		public string Severity { get; set; }
	}

	public class SystemStatus
	{
		/// <summary>
		/// Only InstalledModules starts as an empty list. Messages, IxrovikDatabase and
		/// SettingsBackend stay null until they are assigned.
		/// </summary>
		public SystemStatus()
		{
			InstalledModules = new List<string>();
		}

		public List<StatusMessage> Messages { get; set; }
		public bool SettingsExist { get; set; }
		public bool SetupComplete { get; set; }
		public string SetupState { get; set; }
		public string SetupDiagnosticCode { get; set; }
		public string SetupRemediation { get; set; }
		public string CurrentSiteName { get; set; }
		public bool ShellSiteResolved { get; set; }
		public IxrovikDatabaseStatus IxrovikDatabase { get; set; }
		public SettingsBackendStatus SettingsBackend { get; set; }
		public List<string> InstalledModules { get; set; }
	}
}

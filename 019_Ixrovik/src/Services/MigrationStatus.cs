/*
 * Plain result holders for migrations: a status with pending and applied names plus an error, and
 * a run result with executed names.
 */
using System.Collections.Generic;

namespace Ixrovik.Services
{
	public class MigrationStatus
	{
		public bool HasPendingMigrations { get; set; }
		public List<string> PendingMigrations { get; set; }
		public List<string> AppliedMigrations { get; set; }
		public string ErrorMessage { get; set; }
	}

	public class MigrationResult
	{
		public bool Success { get; set; }
		public string ErrorMessage { get; set; }
		public List<string> ExecutedMigrations { get; set; }
	}
}

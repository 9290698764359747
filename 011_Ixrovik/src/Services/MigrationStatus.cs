using System;
using System.Collections.Generic;

namespace Ixrovik.Services
{
    /// <summary>
    /// Represents the status of database schema migrations.
    /// </summary>
    public class MigrationStatus
    {
        /// <summary>
        /// Gets or sets a value indicating whether there are migrations to apply.
        /// </summary>
        public bool HasPendingMigrations { get; set; }

        /// <summary>
        /// Gets or sets the list of pending migration names.
        /// </summary>
        public List<string> PendingMigrations { get; set; }

        /// <summary>
        /// Gets or sets the list of already applied migration names.
        /// </summary>
        public List<string> AppliedMigrations { get; set; }

        /// <summary>
        /// Gets or sets the list of applied migrations that are missing from the resource manager (orphaned).
        /// </summary>
        public List<string> OrphanedMigrations { get; set; }

        /// <summary>
        /// Gets or sets whether the journal checksum column is present and actually recording for applied rows.
        /// </summary>
        public bool ChecksumTrackingAvailable { get; set; }

        /// <summary>
        /// Gets or sets applied migrations whose journal row has no checksum.
        /// </summary>
        public List<string> UncheckedMigrations { get; set; }

        /// <summary>
        /// Gets or sets applied migrations whose journaled checksum differs from the current embedded source.
        /// </summary>
        public List<MigrationChecksumMismatch> ChecksumMismatches { get; set; }

        /// <summary>
        /// Gets or sets the error message if the check failed.
        /// </summary>
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// One applied migration whose journaled checksum no longer matches its embedded source (see MigrationStatus.ChecksumMismatches).
    /// </summary>
    public class MigrationChecksumMismatch
    {
        /// <summary>
        /// Gets or sets the migration name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the checksum recorded when the migration applied.
        /// </summary>
        public string JournalChecksum { get; set; }

        /// <summary>
        /// Gets or sets the checksum of the current embedded source file.
        /// </summary>
        public string CurrentChecksum { get; set; }

        /// <summary>
        /// Gets or sets the journal's recorded apply time, if known.
        /// </summary>
        public DateTime? Applied { get; set; }
    }

    /// <summary>
    /// Represents the result of applying database schema migrations.
    /// </summary>
    public class MigrationResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the migrations succeeded.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the error message if a migration failed.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the list of migrations executed in this run.
        /// </summary>
        public List<string> ExecutedMigrations { get; set; }
    }
}

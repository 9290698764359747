namespace Ixrovik.Services;

/// <summary>
/// Service for managing Ixrovik schema migrations.
/// Provides methods for checking migration status and performing upgrades.
/// </summary>
public interface IDatabaseMigrationService
{
    /// <summary>
    /// Gets the current migration status including whether an upgrade is needed.
    /// </summary>
    MigrationStatus GetMigrationStatus();

    /// <summary>
    /// Performs the database upgrade by applying all pending migrations.
    /// </summary>
    MigrationResult PerformUpgrade();

    /// <summary>
    /// Gets the migration script (for display in UI).
    /// </summary>
    string GetMigrationScript();

    /// <summary>
    /// Re-runs a migration.
    /// </summary>
    MigrationResult RerunMigration(string migrationName);

    /// <summary>
    /// Accepts the shipped script of a recorded migration as the new baseline by re-stamping its checksum.
    /// </summary>
    MigrationResult AcceptMigrationChecksum(string migrationName);

    /// <summary>
    /// Adopts the shipped checksums of recorded migrations.
    /// </summary>
    MigrationResult AdoptMigrationChecksums();
}

namespace Ixrovik.Services
{
    /// <summary>
    /// Interface for managing database schema creation and upgrades
    /// </summary>
    public interface IDatabaseMigrationService
    {
        /// <summary>
        /// Gets the current migration status of the database
        /// </summary>
        MigrationStatus GetMigrationStatus();

        /// <summary>
        /// Performs the database schema upgrade
        /// </summary>
        MigrationResult PerformUpgrade();

        /// <summary>
        /// Gets the SQL script for database upgrade
        /// </summary>
        string GetMigrationScript();
    }
}

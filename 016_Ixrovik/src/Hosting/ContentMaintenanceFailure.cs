using System;

namespace Ixrovik.Hosting
{
    /// <summary>
    /// One item or blob the host could not reconcile, with the integration and database it belongs to and why.
    /// </summary>
    public sealed class ContentMaintenanceFailure
    {
        /// <summary>
        /// Names and reason are required; ItemId may be empty and BlobId null.
        /// </summary>
        public ContentMaintenanceFailure(
            string integrationName, string databaseName,
            Guid itemId, Guid? blobId, string reason)
        {
            IntegrationName = integrationName
                ?? throw new ArgumentNullException(nameof(integrationName));
            DatabaseName = databaseName
                ?? throw new ArgumentNullException(nameof(databaseName));
            ItemId = itemId;
            BlobId = blobId;
            Reason = reason ?? throw new ArgumentNullException(nameof(reason));
        }

        public string IntegrationName { get; }

        public string DatabaseName { get; }

        /// <summary>The item that could not be rebuilt; empty for a blob-only failure.</summary>
        public Guid ItemId { get; }

        /// <summary>The blob that could not be rebuilt, when that is what failed.</summary>
        public Guid? BlobId { get; }

        public string Reason { get; }
    }
}

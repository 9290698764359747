/*
 * Holds one failed item write as a value whose fields are all fixed at construction: the
 * integration, database, item, writing user and reason.
 */
using System;

namespace Ixrovik.Hosting
{
    /// <summary>
    /// A failure to write an item: which integration, database and item, who wrote it, and why it failed.
    /// </summary>
    public sealed class ContentWriteFailure
    {
        public ContentWriteFailure(
            string integrationName,
            string databaseName,
            Guid itemId,
            string itemName,
            string userName,
            string reason)
        {
            // Integration name, database name and reason throw ArgumentNullException when null,
            // while item name and user name are stored as given, null included.
            IntegrationName = integrationName
                ?? throw new ArgumentNullException(nameof(integrationName));
            DatabaseName = databaseName
                ?? throw new ArgumentNullException(nameof(databaseName));
            // ItemId is not checked, so Guid.Empty is accepted.
            ItemId = itemId;
            ItemName = itemName;
            UserName = userName;
            Reason = reason ?? throw new ArgumentNullException(nameof(reason));
        }

        public string IntegrationName { get; }

        public string DatabaseName { get; }

        public Guid ItemId { get; }

        public string ItemName { get; }

        public string UserName { get; }

        public string Reason { get; }
    }
}

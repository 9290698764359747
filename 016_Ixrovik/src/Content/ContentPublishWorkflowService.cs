/*
 * Declares publishing and workflow contracts. IPublishEditor compares targets, lists languages and
 * targets, runs a check, and runs the four publish operations per request. IWorkflowWriter runs a
 * workflow command synchronously on one item locale and version.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Content;

public interface IPublishEditor
{
    IReadOnlyDictionary<ContentRef, IReadOnlyList<PublishTargetComparison>> GetTargetComparisons(
        IReadOnlyCollection<ContentRef> items);

    IReadOnlyList<string> GetPublishLanguages(string databaseName, Guid itemId);
    IReadOnlyList<PublishTargetInfo> GetPublishTargets(string databaseName, Guid itemId);
    /// <summary>
    /// Returns a bare Task, so the only signals are completion or a faulted task; there is no value
    /// to test.
    /// </summary>
    Task EnsureCanPublishAsync(PublishItemRequest request, PublishOperationKind operation, CancellationToken ct = default);
    Task<PublishReceipt> PublishAsync(PublishItemRequest request, CancellationToken ct = default);
    Task<PublishReceipt> UnpublishAsync(PublishItemRequest request, CancellationToken ct = default);
    Task<PublishReceipt> ArchiveAsync(PublishItemRequest request, CancellationToken ct = default);
    Task<PublishReceipt> UnarchiveAsync(PublishItemRequest request, CancellationToken ct = default);
}

public interface IWorkflowWriter
{
    ContentWorkflowResult ExecuteCommand(string storeId, Guid itemId, string commandId, string comment, string locale, int version);
}

[Flags]
public enum PublishCapabilities
{
    None = 0,
    Publish = 1,
    Unpublish = 2,
    Archive = 4,
    Unarchive = 8,
    SmartPublish = 16,
    RelatedItems = 32,
    ScheduledPublish = 64,
    ScheduledUnpublish = 128
}

/// <summary>
/// Numbered 0 to 3, unlike the flag values 1, 2, 4 and 8 of the matching capabilities, so the two
/// enums cannot be cast into each other.
/// </summary>
public enum PublishOperationKind
{
    Publish,
    Unpublish,
    Archive,
    Unarchive
}

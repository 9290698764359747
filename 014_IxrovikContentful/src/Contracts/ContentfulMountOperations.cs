/*
 * Defines the publication facade that Content Tree calls, plus two adapters behind it. Publication
 * wraps a mount accessor so that every operation runs inside it. It invokes the actor delegate
 * within each lambda to hand the provider the acting subject. Status and scheduled-action listing
 * go through Read or ReadAsync; every other call goes through WriteAsync, including the permission
 * and version checks. Owned wraps one provider directly and runs every delegate on it with no
 * gating.
 */
using Ixrovik.Content;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The publication-compatible facade Content Tree consumes. It exposes only
/// Contentful semantics and the existing mount's ownership/closed gates.
/// </summary>
public interface IContentfulPublication
{
    /// <summary>Checked at the prompt/confirmation boundary with the acting subject's own grant.</summary>
    Task EnsureCanPublishAsync(PublishOperationKind operation, CancellationToken ct);
    IReadOnlyDictionary<Guid, ContentPublishStatus> GetPublishStatus(IReadOnlyCollection<Guid> itemIds, string languageName);
    Task<PublishReceipt> PublishAsync(Guid itemId, string languageName, ContentfulPublishFence expected, CancellationToken ct);
    /// <summary>Checked before a scheduled publish: the acting subject's grant, and the entry still where it was inspected.</summary>
    Task EnsureVersionAsync(Guid itemId, ContentfulPublishFence expected, CancellationToken ct);
    Task<PublishReceipt> UnpublishAsync(Guid itemId, string languageName, CancellationToken ct);
    Task<PublishReceipt> ArchiveAsync(Guid itemId, CancellationToken ct);
    Task<PublishReceipt> UnarchiveAsync(Guid itemId, CancellationToken ct);
    /// <summary>Schedule/cancel as the acting subject.</summary>
    Task<CmaScheduledAction> ScheduleAsync(string entrySysId, CmaScheduledActionKind action, DateTimeOffset at, CancellationToken ct);
    Task<IReadOnlyList<CmaScheduledAction>> ScheduledActionsOfAsync(string entrySysId, CancellationToken ct);
    Task<CmaScheduledAction> CancelScheduleAsync(string actionId, CancellationToken ct);
    /// <summary>
    /// These default interface bodies let an implementer that omits them finish with nothing
    /// prepared and no owned blocks. MountPublication declares both, so its calls reach the
    /// provider instead.
    /// </summary>
    Task PreparePublishAsync(IReadOnlyList<Guid> itemIds, CancellationToken ct) => Task.CompletedTask;
    Task<IReadOnlyList<Guid>> OwnedBlocksToAsync(Guid pageId, PublishOperationKind operation, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<Guid>>([]);
}

/// <summary>
/// Mount access for higher-level publication policy. The owned accessor is for
/// aggregate-owned readers/writers; the publication accessor runs each operation
/// through the given mount accessor as the current acting subject.
/// </summary>
public static class ContentfulMountOperations
{
    /// <summary>
    /// Read and write paths both land on this same provider instance.
    /// </summary>
    public static IContentfulMountAccessor Owned(ContentfulItemProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        return new OwnedProvider(provider);
    }

    public static IContentfulPublication Publication(IContentfulMountAccessor mount, Func<ActingSubject> actor)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(actor);
        return new MountPublication(mount, actor);
    }

    /// <summary>
    /// Each member just calls the delegate on the provider and returns its result, with no activity
    /// check. So ReadIfActive yields null only when the action itself returns null.
    /// </summary>
    private sealed class OwnedProvider(ContentfulItemProvider provider) : IContentfulMountAccessor
    {
        public bool CanHandle(Func<ContentfulItemProvider, bool> predicate) => predicate(provider);

        public T Read<T>(Func<ContentfulItemProvider, T> action) => action(provider);
        public Task<T> ReadAsync<T>(Func<ContentfulItemProvider, Task<T>> action) => action(provider);

        /// <summary>
        /// The class constraint matches the interface signature, which allows a null result.
        /// </summary>
        public T? ReadIfActive<T>(Func<ContentfulItemProvider, T> action) where T : class => action(provider);

        public Task WriteAsync(Func<ContentfulItemProvider, Task> action) => action(provider);
        public Task<T> WriteAsync<T>(Func<ContentfulItemProvider, Task<T>> action) => action(provider);
    }

    /// <summary>
    /// actor is called inside each lambda, not at construction. Each operation therefore gets the
    /// subject the delegate returns when the accessor runs that action. Capturing it once would pin
    /// every later call to the first subject.
    /// </summary>
    private sealed class MountPublication(IContentfulMountAccessor mount, Func<ActingSubject> actor)
        : IContentfulPublication
    {
        /// <summary>
        /// The grant check uses WriteAsync, the same accessor path as the publish it guards, not a
        /// read.
        /// </summary>
        public Task EnsureCanPublishAsync(PublishOperationKind operation, CancellationToken ct)
            => mount.WriteAsync(provider => provider.EnsurePublicationAllowedAsync(actor(), operation, ct));

        /// <summary>
        /// This is the only synchronous member; actor() and the provider's status lookup both run
        /// inside Read.
        /// </summary>
        public IReadOnlyDictionary<Guid, ContentPublishStatus> GetPublishStatus(
            IReadOnlyCollection<Guid> itemIds,
            string languageName)
            => mount.Read(provider => provider.PublicationStatus(actor(), itemIds, languageName));

        public Task PreparePublishAsync(IReadOnlyList<Guid> itemIds, CancellationToken ct)
            => mount.WriteAsync(provider => provider.PreparePublishAsync(actor(), itemIds, ct));

        /// <summary>
        /// The fence is passed unchanged to PublishItemAsync, which holds the comparison against
        /// the entry's current state.
        /// </summary>
        public Task<PublishReceipt> PublishAsync(Guid itemId, string languageName, ContentfulPublishFence expected, CancellationToken ct)
            => mount.WriteAsync(provider => provider.PublishItemAsync(actor(), itemId, languageName, expected, ct));

        /// <summary>
        /// The fence is checked on the write path so that it agrees with the publish that follows a
        /// scheduled check.
        /// </summary>
        public Task EnsureVersionAsync(Guid itemId, ContentfulPublishFence expected, CancellationToken ct)
            => mount.WriteAsync(provider => provider.EnsureItemAtVersionAsync(actor(), itemId, expected, ct));

        public Task<PublishReceipt> UnpublishAsync(Guid itemId, string languageName, CancellationToken ct)
            => mount.WriteAsync(provider => provider.UnpublishItemAsync(actor(), itemId, languageName, ct));

        public Task<PublishReceipt> ArchiveAsync(Guid itemId, CancellationToken ct)
            => mount.WriteAsync(provider => provider.ArchiveItemAsync(actor(), itemId, ct));

        public Task<PublishReceipt> UnarchiveAsync(Guid itemId, CancellationToken ct)
            => mount.WriteAsync(provider => provider.UnarchiveItemAsync(actor(), itemId, ct));

        /// <summary>
        /// The explicit type argument selects the result-returning WriteAsync overload, so the
        /// created scheduled action is returned to the caller.
        /// </summary>
        public Task<CmaScheduledAction> ScheduleAsync(string entrySysId, CmaScheduledActionKind action, DateTimeOffset at, CancellationToken ct)
            => mount.WriteAsync<CmaScheduledAction>(provider => provider.ScheduleEntryAsync(actor(), entrySysId, action, at, ct));

        /// <summary>
        /// Listing scheduled actions goes through ReadAsync, unlike scheduling and cancelling,
        /// which both write.
        /// </summary>
        public Task<IReadOnlyList<CmaScheduledAction>> ScheduledActionsOfAsync(string entrySysId, CancellationToken ct)
            => mount.ReadAsync(provider => provider.ScheduledActionsOfAsync(actor(), entrySysId, ct));

        public Task<CmaScheduledAction> CancelScheduleAsync(string actionId, CancellationToken ct)
            => mount.WriteAsync<CmaScheduledAction>(provider => provider.CancelScheduledActionAsync(actor(), actionId, ct));

        /// <summary>
        /// This overrides the interface's empty-list default, asking the provider which owned
        /// blocks belong to the operation on this page.
        /// </summary>
        public Task<IReadOnlyList<Guid>> OwnedBlocksToAsync(Guid pageId, PublishOperationKind operation, CancellationToken ct)
            => mount.WriteAsync<IReadOnlyList<Guid>>(provider => provider.OwnedBlocksToPublishAsync(actor(), pageId, operation, ct));
    }
}

/*
 * Contract for publishing. It lists a reference's targets, reads its state per target, publishes
 * and unpublishes, archives, sets restrictions and manages publication schedules. Reads of
 * targets, state and scopes are synchronous, and every change is asynchronous and returns a
 * MutationOutcome.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Content.Contracts
{
    public interface IContentPublishing
    {
        IReadOnlyList<ContentPublishTarget> TargetsFor(ContentRef reference);

        ContentPublishState StateOf(ContentRef reference, ContentPublishTarget target);

        Task<MutationOutcome> PublishAsync(
            ContentPublishRequest request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> UnpublishAsync(
            ContentPublishRequest request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> ArchiveAsync(
            ContentRef item,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> UnarchiveAsync(
            ContentRef item,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> SetPublishingRestrictionsAsync(
            ContentPublishingRestrictionsChange request,
            CancellationToken cancellationToken = default);

        Task<MutationOutcome> SchedulePublicationAsync(
            ContentPublicationScheduleRequest request,
            CancellationToken cancellationToken = default);

        Task<ContentPublicationSchedules> PublicationSchedulesOfAsync(
            ContentRef item,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// This is a PublicationScheduleScopes flags value, so several scopes can be reported at
        /// once, for example Item | Locale = 3.
        /// </summary>
        PublicationScheduleScopes PublishScopes { get; }

        /// <summary>
        /// A schedule is cancelled by its item and a string key rather than by a request record.
        /// </summary>
        Task<MutationOutcome> CancelPublicationScheduleAsync(
            ContentRef item,
            string scheduleKey,
            CancellationToken cancellationToken = default);
    }
}

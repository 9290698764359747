/*
 * A store extension that parses an inbound delivery, with the change kinds and refusal reasons
 * enumerated here, then follows parsed changes and can optionally announce them.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Changes;

public enum InboundChangeKind
{
    Saved,
    Published,
    Unpublished,
    Archived,
    Unarchived,
    Created,
    Deleted,
    ModelChanged,
    Structure
}

public enum InboundRefusal
{
    NotThisStore,
    Malformed,
    NotIdentityOnly
}

public interface IInboundChangeExtension : IContentExtension
{
    InboundParse Parse(InboundDelivery delivery);

    Task FollowAsync(
        IReadOnlyList<InboundChange> changes,
        bool announce,
        CancellationToken cancellationToken = default);
}

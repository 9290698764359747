namespace Ixrovik.Content.Contracts;

/// <summary>
/// The publishing restrictions a content store can state about an item, in
/// one value, together with which of them the store can set.
/// </summary>
public sealed class PublishingRestrictions
{
    public PublishingRestrictions(
        bool neverPublish,
        DateTime? publishAt,
        DateTime? unpublishAt,
        bool hideVersion,
        DateTime? validFrom,
        DateTime? validTo,
        PublishingRestrictionKinds settable = PublishingRestrictionKinds.None)
    {
        // None of the dates are checked against each other or for their DateTimeKind; they are
        // stored as given.
        NeverPublish = neverPublish;
        PublishAt = publishAt;
        UnpublishAt = unpublishAt;
        HideVersion = hideVersion;
        ValidFrom = validFrom;
        ValidTo = validTo;
        // Only the six known restrictions may be stated as settable.
        if ((settable & ~PublishingRestrictionKinds.All) != 0)
            throw new ArgumentOutOfRangeException(
                nameof(settable), "Only the six publishing restrictions can be stated.");
        Settable = settable;
    }

    /// <summary>
    /// Which restrictions the producing store names as settable.
    /// </summary>
    public PublishingRestrictionKinds Settable { get; }

    public bool NeverPublish { get; }

    public DateTime? PublishAt { get; }

    public DateTime? UnpublishAt { get; }

    public bool HideVersion { get; }

    public DateTime? ValidFrom { get; }

    public DateTime? ValidTo { get; }
}

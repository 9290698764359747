namespace Ixrovik.Content.Contracts;

using Ixrovik.Utils;

/// <summary>
/// One change to an item's publishing restrictions: which of them it sets, and to what (28a §3). A restriction that is named
/// is set exactly as given, a null instant clearing it; one not named is left as it stands.
/// </summary>
/// <remarks>
/// <para>
/// An instant is UTC and nothing else.
/// </para>
/// </remarks>
public sealed class ContentPublishingRestrictionsChange : ContentChangeRequest
{
    /// <param name="changed">The restrictions this change sets; a restriction not named is left unset.</param>
    /// <param name="neverPublish">The value given to "never publish" when it is among <paramref name="changed"/>.</param>
    /// <param name="publishAt">The value given to the publish window; UTC.</param>
    /// <param name="unpublishAt">The value given to the publish window; UTC.</param>
    /// <param name="hideVersion">The value given to "hide this version" when it is among <paramref name="changed"/>.</param>
    /// <param name="validFrom">The value given to the visibility window; UTC.</param>
    /// <param name="validTo">The value given to the visibility window; UTC.</param>
    public ContentPublishingRestrictionsChange(ContentRef target, RevisionToken? expectedRevision, PublishingRestrictionKinds changed,
            bool neverPublish = false, DateTime? publishAt = null, DateTime? unpublishAt = null, bool hideVersion = false,
            DateTime? validFrom = null, DateTime? validTo = null)
        : base(target, expectedRevision)
    {
        // A change that names nothing would be a no-op that still carries a revision fence, so it
        // is refused.
        if (changed is PublishingRestrictionKinds.None)
            throw new ArgumentException("A change names at least one restriction.", nameof(changed));
        // Bits outside All throw, so a future kind cannot ride through unnamed.
        if ((changed & ~PublishingRestrictionKinds.All) != 0)
            throw new ArgumentOutOfRangeException(nameof(changed), "Only the six publishing restrictions can be named.");
        // A value given for a restriction the change does not name throws rather than being
        // ignored; false and null count as not given, since they equal the defaults.
        Given(changed, PublishingRestrictionKinds.NeverPublish, neverPublish, nameof(neverPublish));
        Given(changed, PublishingRestrictionKinds.PublishAt, publishAt is not null, nameof(publishAt));
        Given(changed, PublishingRestrictionKinds.UnpublishAt, unpublishAt is not null, nameof(unpublishAt));
        Given(changed, PublishingRestrictionKinds.HideVersion, hideVersion, nameof(hideVersion));
        Given(changed, PublishingRestrictionKinds.ValidFrom, validFrom is not null, nameof(validFrom));
        Given(changed, PublishingRestrictionKinds.ValidTo, validTo is not null, nameof(validTo));

        Changed = changed;
        NeverPublish = neverPublish;
        // The UTC check runs before the window checks, so the ordering comparisons below only ever
        // compare UTC instants.
        PublishAt = Utc(publishAt, nameof(publishAt));
        UnpublishAt = Utc(unpublishAt, nameof(unpublishAt));
        HideVersion = hideVersion;
        ValidFrom = Utc(validFrom, nameof(validFrom));
        ValidTo = Utc(validTo, nameof(validTo));
        // Both ends must be present for the order check; a change naming only one end is not
        // checked against the value already stored, and equal ends are accepted.
        if (PublishAt is not null && UnpublishAt is not null && PublishAt.Value > UnpublishAt.Value)
            throw new ArgumentException("The item's publish window ends before it begins.", nameof(unpublishAt));
        if (ValidFrom is not null && ValidTo is not null && ValidFrom.Value > ValidTo.Value)
            throw new ArgumentException("The version's validity window ends before it begins.", nameof(validTo));
    }

    static void Given(PublishingRestrictionKinds changed, PublishingRestrictionKinds kind, bool given, string name)
    {
        if (given && (changed & kind) == 0)
            throw new ArgumentException($"A value is given only for a restriction the change names ({kind}).", name);
    }

    /// <summary>
    /// Local and Unspecified kinds both throw; only DateTimeKind.Utc passes.
    /// </summary>
    static DateTime? Utc(DateTime? value, string name)
    {
        if (value is null) return null;
        if (value.Value.Kind != DateTimeKind.Utc)
            throw new ArgumentException("A publishing restriction is an instant, stated in UTC.", name);
        return value;
    }

    /// <summary>Which restrictions this change sets. A restriction not named is left as it stands.</summary>
    public PublishingRestrictionKinds Changed { get; }

    /// <summary>Whether the change sets the given restriction.</summary>
    public bool Changes(PublishingRestrictionKinds kind) => kind is not PublishingRestrictionKinds.None && (Changed & kind) == kind;

    /// <summary>The value given to "never publish". Meaningful only when it is among <see cref="Changed"/>.</summary>
    public bool NeverPublish { get; }

    /// <summary>The value given to the publish window. Null clears the end; meaningful only when it is among <see cref="Changed"/>.</summary>
    public DateTime? PublishAt { get; }

    /// <summary>The value given to the publish window. Null clears the end; meaningful only when it is among <see cref="Changed"/>.</summary>
    public DateTime? UnpublishAt { get; }

    /// <summary>The value given to "hide this version". Meaningful only when it is among <see cref="Changed"/>.</summary>
    public bool HideVersion { get; }

    /// <summary>The value given to the visibility window. Null clears the end; meaningful only when it is among <see cref="Changed"/>.</summary>
    public DateTime? ValidFrom { get; }

    /// <summary>The value given to the visibility window. Null clears the end; meaningful only when it is among <see cref="Changed"/>.</summary>
    public DateTime? ValidTo { get; }

    /// <summary>
    /// What the restrictions are once this change lands on the given set: the restrictions it names take its values, the rest
    /// stand as they stand, and what the store declares as settable rides along untouched.
    /// </summary>
    public PublishingRestrictions Over(PublishingRestrictions? current) => new(
        neverPublish: Changes(PublishingRestrictionKinds.NeverPublish) ? NeverPublish : current?.NeverPublish ?? false,
        publishAt: Changes(PublishingRestrictionKinds.PublishAt) ? PublishAt : current?.PublishAt,
        unpublishAt: Changes(PublishingRestrictionKinds.UnpublishAt) ? UnpublishAt : current?.UnpublishAt,
        hideVersion: Changes(PublishingRestrictionKinds.HideVersion) ? HideVersion : current?.HideVersion ?? false,
        validFrom: Changes(PublishingRestrictionKinds.ValidFrom) ? ValidFrom : current?.ValidFrom,
        validTo: Changes(PublishingRestrictionKinds.ValidTo) ? ValidTo : current?.ValidTo,
        settable: current?.Settable ?? PublishingRestrictionKinds.None);
}

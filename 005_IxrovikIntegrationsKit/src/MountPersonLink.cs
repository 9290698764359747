namespace Ixrovik.Integrations.Kit;

/// <summary>the state of a presentation's link to a Ixrovik person (D016 §900, §907, §915).</summary>
public enum MountPersonLinkState
{
    /// <summary>a confirmed negative: nothing links.</summary>
    NotLinked,
    /// <summary>the store accepted a source-owner link.</summary>
    Linked,
    /// <summary>the store or projection could not answer current truth: no claim either way (D016 §910-§911).</summary>
    Unavailable,
}

/// <summary>one presentation's link to a Ixrovik person at the answer's moment — a claim with a lifespan, never acquaintance
/// (D016 §885); the user names a CMS account only while linked (§900).</summary>
public sealed record MountPersonLink
{
    /// <summary>
    /// The constructor is private so only Linked can carry a user and incarnation; the other two
    /// states never carry either.
    /// </summary>
    private MountPersonLink(MountPersonLinkState state, long? incarnation, string? user) =>
        (State, Incarnation, User) = (state, incarnation, user);

    /// <summary>a standing link: the account the store recorded for this incarnation.</summary>
    public static MountPersonLink Linked(long incarnation, string user)
    {
        // A blank user is refused; the stored user is trimmed, so " a " and "a" are the same link.
        if (string.IsNullOrWhiteSpace(user))
            throw new ArgumentException("A link names a CMS user.", nameof(user));
        return new(MountPersonLinkState.Linked, incarnation, user.Trim());
    }

    public MountPersonLinkState State { get; }
    /// <summary>the incarnation the link holds for: a replaced principal is a different claim and reads absent.</summary>
    public long? Incarnation { get; }
    public string? User { get; }

    /// <summary>a confirmed negative: nothing links.</summary>
    public static MountPersonLink NotLinked { get; } = new(MountPersonLinkState.NotLinked, null, null);

    /// <summary>the store or projection could not answer current truth: no claim either way (D016 §910-§911).</summary>
    public static MountPersonLink Unavailable { get; } = new(MountPersonLinkState.Unavailable, null, null);
}

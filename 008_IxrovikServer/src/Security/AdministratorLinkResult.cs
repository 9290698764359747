namespace Ixrovik.Server.Security;

/// <summary>The result of a link attempt the administrator screen can answer.</summary>
public sealed class AdministratorLinkResult
{
    private AdministratorLinkResult(LinkedCmsTokenRecord? link, IReadOnlyList<Guid> heldBy, IReadOnlyList<Guid> replaced)
    {
        Link = link;
        HeldBy = heldBy;
        Replaced = replaced;
    }

    public LinkedCmsTokenRecord? Link { get; }

    /// <summary>The people who hold the CMS user when the link was refused.</summary>
    public IReadOnlyList<Guid> HeldBy { get; }

    public IReadOnlyList<Guid> Replaced { get; }

    /// <summary>
    /// A successful link never has holders; replaced defaults to an empty list, so readers need no
    /// null check.
    /// </summary>
    public static AdministratorLinkResult Linked(LinkedCmsTokenRecord link, IReadOnlyList<Guid>? replaced = null)
        => new(link ?? throw new ArgumentNullException(nameof(link)), Array.Empty<Guid>(), replaced ?? Array.Empty<Guid>());

    /// <summary>
    /// A refusal must name at least one holder, so an empty HeldBy on a result always means the
    /// link succeeded.
    /// </summary>
    public static AdministratorLinkResult HeldByOthers(IReadOnlyList<Guid> heldBy)
        => heldBy is null or { Count: 0 }
            ? throw new ArgumentException("A refusal names who holds the CMS user.", nameof(heldBy))
            : new AdministratorLinkResult(null, heldBy, Array.Empty<Guid>());
}

using System.Globalization;

namespace Ixrovik.Server.ContentMounts.Storage;

/// <summary>
/// The installation a mount belongs to, as its state row's remote identity records it: a bound
/// installation is spelled as its identity (the "D" form), so two mounts reaching one
/// installation at two addresses still claim the same remote; a mount that has stated no
/// installation yet is held by the origin of its address. One binding rule for every CMS: a mount
/// keeps the installation it was first bound to, and one installation is served by one mount.
/// </summary>
/// <param name="Installation">The installation identity, or null while only the address is known.</param>
/// <param name="Address">The address the installation was reached at, or null when the spelling named none.</param>
public sealed record MountInstallationBinding(Guid? Installation, Uri? Address)
{
    /// <summary>The remote identity this binding is stored and compared under.</summary>
    public string Spelling => Installation is { } installation
        ? Spell(installation)
        : Address!.GetLeftPart(UriPartial.Authority);

    /// <summary>The binding of <paramref name="address"/> to <paramref name="installation"/>; an empty identity counts as none.</summary>
    public static MountInstallationBinding Of(Guid? installation, Uri address)
    {
        ArgumentNullException.ThrowIfNull(address);
        return new MountInstallationBinding(installation is { } id && id != Guid.Empty ? id : null, address);
    }

    /// <summary>The stored spelling of a bound installation.</summary>
    public static string Spell(Guid installation)
        => installation.ToString("D", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a stored spelling; null when nothing is stored. A spelling that is neither an
    /// installation identity nor an http(s) origin is a fault, never read as unbound.
    /// </summary>
    /// <exception cref="InvalidOperationException">The spelling is not readable.</exception>
    public static MountInstallationBinding? Parse(string? spelling, string mountKey, MountInstallationTexts texts)
    {
        ArgumentNullException.ThrowIfNull(texts);
        if (spelling is null)
        {
            return null;
        }

        if (Guid.TryParseExact(spelling, "D", out var installation) && installation != Guid.Empty)
        {
            return new MountInstallationBinding(installation, null);
        }

        if (Uri.TryCreate(spelling, UriKind.Absolute, out var address)
            && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps)
            && string.Equals(spelling, address.GetLeftPart(UriPartial.Authority), StringComparison.Ordinal))
        {
            return new MountInstallationBinding(null, address);
        }

        throw new InvalidOperationException(
            $"The installation {texts.Cms} mount '{mountKey}' belongs to is not readable ('{spelling}').");
    }

    /// <summary>
    /// Decides a connection under the binding rule. A mount bound to an installation accepts only
    /// that installation; an unbound mount binds to the installation <paramref name="stated"/> at
    /// <paramref name="address"/>; a mount held only by its address is refused at another origin
    /// when <paramref name="heldAddress"/> is given.
    /// </summary>
    /// <param name="bound">The binding on record, or null when none is.</param>
    /// <param name="stated">The installation the CMS states at the address, or null when none answers.</param>
    /// <param name="address">The address connected to.</param>
    /// <param name="heldAddress">The address an address-only binding is checked at, or null to skip that check.</param>
    public static Decision Decide(
        MountInstallationBinding? bound,
        Guid? stated,
        Uri address,
        Uri? heldAddress,
        string mountKey,
        MountInstallationTexts texts)
    {
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(texts);
        var origin = address.GetLeftPart(UriPartial.Authority);
        // An empty identity is no statement.
        var statedId = stated is { } s && s != Guid.Empty ? s : (Guid?)null;
        if (bound?.Installation is { } installation)
        {
            if (statedId is null)
            {
                return new Decision(bound, string.Format(CultureInfo.InvariantCulture,
                    "{0} mount '{1}' belongs to installation {2}, but at {3} {4}. {5}, or connect the {6} this mount belongs to.",
                    texts.Cms, mountKey, Spell(installation), origin, texts.MissingConnectorDetail,
                    texts.MissingConnectorAction, texts.MountNoun), "BaseUrl");
            }

            if (statedId != installation)
            {
                return new Decision(bound, string.Format(CultureInfo.InvariantCulture,
                    "{0} mount '{1}' belongs to installation {2}; the {3} at {4} {5} is installation {6}. A mount keeps its installation: connect another {7} as a new mount.",
                    texts.Cms, mountKey, Spell(installation), texts.Targets, origin, texts.BoundConnectorDetail,
                    Spell(statedId.Value), texts.MountNoun), "Installation");
            }

            return new Decision(Of(installation, address), null, null);
        }

        // An address-only binding holds the mount to its origin until an installation is stated.
        if (bound?.Address is { } held && heldAddress is not null
            && !string.Equals(held.GetLeftPart(UriPartial.Authority), heldAddress.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
        {
            return new Decision(bound, string.Format(CultureInfo.InvariantCulture,
                "{0} mount '{1}' is held by the {2} at {3}; {4} is another {2}.",
                texts.Cms, mountKey, texts.Targets, held.GetLeftPart(UriPartial.Authority),
                heldAddress.GetLeftPart(UriPartial.Authority)), "BaseUrl");
        }

        return new Decision(Of(statedId, address), null, null);
    }

    /// <summary>
    /// Why <paramref name="mountKey"/> may not serve installation <paramref name="installation"/>
    /// on this host, given every mount's claim (its key, binding and serving installation), or
    /// null when it may: it is bound to another installation, or another mount claims this one.
    /// </summary>
    public static string? ServingRefusal(
        string mountKey,
        Guid installation,
        IEnumerable<(string MountKey, MountInstallationBinding Binding, Guid? InstallationId)> claims,
        MountInstallationTexts texts)
    {
        ArgumentNullException.ThrowIfNull(claims);
        ArgumentNullException.ThrowIfNull(texts);
        foreach (var claim in claims)
        {
            var own = string.Equals(claim.MountKey, mountKey, StringComparison.Ordinal);
            if (own)
            {
                if (claim.Binding?.Installation is { } bound && bound != installation)
                {
                    return string.Format(CultureInfo.InvariantCulture,
                        "{0} mount '{1}' belongs to installation {2}; the {3} it reaches is installation {4}.",
                        texts.Cms, mountKey, Spell(bound), texts.Targets, Spell(installation));
                }

                continue;
            }

            if (claim.Binding?.Installation == installation || claim.InstallationId == installation)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "Installation {0} is served by {1} mount '{2}' on this host; one {3} is served by one mount.",
                    Spell(installation), texts.Cms, claim.MountKey, texts.Targets);
            }
        }

        return null;
    }

    /// <summary>
    /// One decision of <see cref="Decide"/>: the binding to record (the one on record when
    /// refused), the refusal it resolved to (null when the installation is accepted) and the form
    /// path the refusal belongs to.
    /// </summary>
    public sealed record Decision(MountInstallationBinding? Binding, string? Resolved, string? ProblemPath);
}

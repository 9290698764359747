using Ixrovik.Integrations.Kit;
using Ixrovik.Magnolia.Protocol;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Turns the markers of a rendered page into items: a Magnolia node known by its address, or a
/// Magnolia part known by the node it is anchored at. A node's own UUID is taken as it is only
/// in the website workspace.
/// </summary>
internal sealed class MagnoliaRenderedMarkers(IssuedIdentities<NodeAddress> identities, MagnoliaPartIdentities parts)
    : Ixrovik.Extensions.Canvas.IRenderedMarkerExtension
{
    private static readonly IReadOnlyCollection<string> Vocabulary = ["magnolia"];

    private readonly IssuedIdentities<NodeAddress> _identities = identities ?? throw new ArgumentNullException(nameof(identities));
    private readonly MagnoliaPartIdentities _parts = parts ?? throw new ArgumentNullException(nameof(parts));

    public IReadOnlyCollection<string> Vocabularies => Vocabulary;

    public Guid? ItemOf(string vocabulary, string entityKind, string entityKey)
    {
        if (!string.Equals(vocabulary, "magnolia", StringComparison.Ordinal))
        {
            return null;
        }

        if (string.Equals(entityKind, "part", StringComparison.Ordinal))
        {
            // A part is turned into an item only when its anchor node's address is not in
            // conflict; otherwise no item is given.
            return PartAddress.TryParse(entityKey?.Trim(), out PartAddress? part) && !_identities.IsConflicting(part.Anchor)
                ? _parts.NotePart(part)
                : null;
        }

        if (!string.Equals(entityKind, "node", StringComparison.Ordinal))
        {
            return null;
        }

        if (!NodeAddress.TryParse(entityKey?.Trim(), out NodeAddress? address) || _identities.IsConflicting(address))
        {
            return null;
        }

        // An identity already issued for the address wins over the node's UUID.
        if (_identities.Known(address) is Guid given)
        {
            return given;
        }

        // Magnolia's own UUID, for a node in the website workspace.
        return address.Workspace == "website"
            ? address.UuidValue
            : null;
    }
}

using System.Security.Cryptography;
using System.Text;
using Ixrovik.Integrations.Kit;
using Ixrovik.Magnolia.Protocol;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// The browse id scheme for a Magnolia store: a workspace's own uuid where it is one — the website items —
/// otherwise a name-based uuid of its address. Type, root and field ids are name-based uuids as well.
/// </summary>
internal static class MagnoliaItemIds
{
    /// <summary>The kind of the website items.</summary>
    public const byte WebsiteKind = 0x1;

    /// <summary>The kind of the DAM items.</summary>
    public const byte DamKind = 0x2;

    /// <summary>The kind of the items of every other workspace.</summary>
    public const byte ContentTypeKind = 0x3;

    /// <summary>The kind of the parts: the components and areas of the pages.</summary>
    public const byte PartKind = 0x4;

    /// <summary>The length of a native id.</summary>
    public const int NativeIdLength = 128;

    /// <summary>
    /// The id a proposal names an item with: its own uuid in the website workspace, else the deterministic
    /// name-based uuid of its address.
    /// </summary>
    public static Guid Proposed(NodeAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Website nodes keep their Magnolia uuid, and IdentitiesOf resolves a website id back to
        // its address by that uuid. Other workspaces are hashed with the workspace in the name, so
        // the same uuid in two workspaces yields two different ids.
        return string.Equals(address.Workspace, "website", StringComparison.Ordinal)
            ? address.UuidValue
            : NameBased("ixrovik-magnolia:" + address.Workspace + ":" + address.Uuid);
    }

    /// <summary>
    /// The id a proposal names a part with: the name-based uuid of its address.
    /// </summary>
    public static Guid Part(PartAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // The "part:" prefix keeps part ids apart from root, type and field names, which use their
        // own prefixes.
        return NameBased("ixrovik-magnolia:part:" + address);
    }

    /// <summary>The kind byte of a workspace.</summary>
    public static byte KindOf(string workspace) => workspace switch
    {
        "website" => WebsiteKind,
        "dam" => DamKind,
        _ => ContentTypeKind
    };

    /// <summary>
    /// The issuance of the ids a mounted source names its items with: the proposed ids, their kinds, how an
    /// address is parsed back from its spelling, and how a website id resolves to its address.
    /// </summary>
    /// <param name="storeId">The mount's store id.</param>
    /// <param name="rows">The rows the issued ids are recorded in.</param>
    public static IssuedIdentities<NodeAddress> IdentitiesOf(string storeId, IIssuedIdRows rows) => new(
        storeId,
        rows,
        Proposed,
        static address => KindOf(address.Workspace),
        static spelling => NodeAddress.TryParse(spelling, out var address) ? address : null,
        static id => NodeAddress.Of("website", id));

    /// <summary>The id of a workspace's root.</summary>
    public static Guid Root(string workspace) => NameBased("ixrovik-magnolia:root:" + workspace);

    /// <summary>The id of a content type, by its type key.</summary>
    public static Guid Type(string typeKey) => NameBased("ixrovik-magnolia:type:" + typeKey);

    /// <summary>
    /// The id of a form template's field, by the form's id and the field path within it joined with '/'.
    /// </summary>
    public static Guid Field(string formId, string path) => NameBased("ixrovik-magnolia:field:" + formId + "/" + path);

    /// <summary>The backend id of a Magnolia store, a function of the store id.</summary>
    public static string BackendIdFor(string storeId) => ContentBackendIds.Contract("magnolia", storeId);

    /// <summary>
    /// The name-based uuid of a name: its MD5 hash, carrying the name-based version nibble (3) and the RFC 4122
    /// variant, read big-endian.
    /// </summary>
    internal static Guid NameBased(string name)
    {
        // The same name always gives the same id across runs and hosts, which is what lets these
        // ids be derived again rather than stored.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes(name));
        // Byte 6 keeps its low four bits and gets version 3 in its high nibble; for example 0xA7
        // becomes 0x37.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x30);
        // Byte 8 keeps its low six bits and gets the RFC 4122 variant bits 10; for example 0xFF
        // becomes 0xBF.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        // Read big-endian so the hash bytes appear in the Guid's text in the same order, making
        // the version and variant bits land where RFC 4122 places them.
        return new Guid(bytes, bigEndian: true);
    }
}

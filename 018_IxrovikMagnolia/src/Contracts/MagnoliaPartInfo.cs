using Ixrovik.Magnolia.Protocol;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>Data part, найденная в дереве Magnolia.</summary>
internal sealed record MagnoliaPartInfo(
    MagnoliaStructuredField Field,
    MagnoliaNode Owner,
    PartAddress? Address,
    string Locale,
    MagnoliaNode Stored,
    MagnoliaNode Holder,
    IReadOnlyList<string> Missing,
    Guid SlotOwner,
    MagnoliaNode? Fallback = null)
{
    /// <summary>
    /// A part without an address is treated as the entry itself rather than a data part inside it.
    /// </summary>
    public bool IsEntry { get { return Address is null; } }

    /// <summary>Синтетический стабильный ключ: адрес data part, либо адрес content-объекта записи.</summary>
    public string NativeId { get { return Address?.ToString() ?? Stored.Address.ToString(); } }
}

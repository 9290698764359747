using UUIDNext;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// Name-based ids (RFC 4122 version 5): the same namespace and name give the same id on every
/// host and in every run, so an id can be derived again instead of stored.
/// </summary>
public static class NameBasedGuid
{
    /// <summary>The version 5 id of <paramref name="name"/> within <paramref name="namespaceId"/>.</summary>
    public static Guid Create(Guid namespaceId, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return Uuid.NewNameBased(namespaceId, name);
    }
}

/*
 * Exposes protected field ids and name checks through a swappable volatile source. While no source
 * is set there are no ids, and no name is protected. A blank name is never protected.
 */
using Ixrovik.Agents.Execution;

namespace Ixrovik.Agents;

public static class ProtectedSystemFields
{
    private static volatile IProtectedSystemFieldSource? _source;

    public static IProtectedSystemFieldSource? Source
    {
        get => _source;
        set => _source = value;
    }

    internal static IEnumerable<Guid> FieldIds
        => _source?.FieldIds ?? [];

    internal static bool IsProtectedName(string? fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
            return false;

        return _source?.IsProtectedName(fieldName) ?? false;
    }
}

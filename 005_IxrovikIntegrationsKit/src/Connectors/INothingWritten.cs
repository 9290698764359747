namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// Marks an exception that proves its send wrote nothing, so a caller can tell an abandoned write from a real
/// failure without seeing the exception's own type.
/// </summary>
public interface INothingWritten
{
}

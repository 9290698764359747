namespace Ixrovik.Server.ProjectionRetirement;

/// <summary>What a projected item is found to be during the preflight.</summary>
public enum ProjectionCandidateKind
{
    /// <summary>
    /// The values are explicit so a stored or compared number keeps its meaning.
    /// </summary>
    StructuralRoot = 0,
    Document = 1,
    MigratedFolder = 2,
    Unexpected = 3,
}

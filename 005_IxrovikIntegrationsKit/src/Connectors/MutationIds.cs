/*
 * Makes time-ordered version 7 GUIDs from a TimeProvider's UTC clock, and checks whether an id is
 * one.
 */
namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// Mutation ids: time-ordered version 7 GUIDs.
/// </summary>
public static class MutationIds
{
    public static Guid New(TimeProvider? time = null) =>
        Guid.CreateVersion7((time ?? TimeProvider.System).GetUtcNow());

    public static bool IsVersion7(Guid id) =>
        id.Version == 7 && (id.Variant & 0b1100) == 0b1000;
}

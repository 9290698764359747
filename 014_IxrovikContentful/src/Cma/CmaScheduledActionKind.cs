namespace Ixrovik.Contentful.Cma;

/// <summary>
/// What a CMA <c>ScheduledAction</c> does to its entity at its scheduled time.
/// </summary>
public enum CmaScheduledActionKind
{
    /// <summary>
    /// The action applies to its entity only at the scheduled time, not when it is created.
    /// </summary>
    Publish,
    Unpublish,
}

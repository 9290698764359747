namespace Ixrovik.Umbraco.Management;

/// <summary>
/// A branch publish Umbraco runs in the background: the task's id, which its result is read
/// under, and whether it has finished.
/// </summary>
public sealed record UmbracoPublishTask(Guid TaskId, bool IsComplete);

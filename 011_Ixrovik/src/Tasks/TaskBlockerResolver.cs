/*
 * Collects the open blockers a task must wait for, both its own and those inherited from each
 * ancestor, and expands selected task IDs with their descendants. The two parent walks read links
 * through a caller delegate and share the same guards: a visited set stops cycles and MaxDepth
 * caps the walk. ExpandWithDescendants instead builds a child index from a task list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Tasks;

/// <summary>
/// Resolves execution blockers from explicit blocker links and inherited ancestor blockers.
/// Child tasks depend on parent blockers because epics decompose the same initial work.
/// </summary>
public static class TaskBlockerResolver
{
    /// <summary>
    /// Visited starts with one entry and Count is tested before each add, so at most 64 ancestors
    /// are read; deeper chains are cut off silently.
    /// </summary>
    private const int MaxDepth = 64;

    public static List<Guid> ResolveOpenBlockerIds(
        Guid taskId,
        IReadOnlyDictionary<Guid, List<Guid>> blockerIdsByTaskId,
        Func<Guid, Guid?> getParentId,
        Func<Guid, bool> isBlockerOpen)
    {
        if (getParentId == null) throw new ArgumentNullException(nameof(getParentId));
        if (isBlockerOpen == null) throw new ArgumentNullException(nameof(isBlockerOpen));

        List<Guid> openBlockerIds = new();

        // Skips empty IDs, the task itself and IDs already collected, so a blocker shared by
        // several ancestors is listed once.
        void AddOpenBlockers(Guid ownerId, Guid? inheritedFromAncestorId)
        {
            if (!blockerIdsByTaskId.TryGetValue(ownerId, out List<Guid> blockerIds) || blockerIds == null)
            {
                return;
            }

            foreach (Guid blockerId in blockerIds)
            {
                if (blockerId == Guid.Empty || blockerId == taskId || openBlockerIds.Contains(blockerId))
                {
                    continue;
                }
                // Example: if epic E is blocked by its own child C and task T sits under E, T
                // skips C because C descends from E.
                if (inheritedFromAncestorId.HasValue && IsDescendantOf(blockerId, inheritedFromAncestorId.Value, getParentId))
                {
                    // A child can inherit an ancestor's blocker, but must not also wait on a blocker
                    // that belongs below it in the same parent-child work hierarchy.
                    continue;
                }
                if (isBlockerOpen(blockerId))
                {
                    openBlockerIds.Add(blockerId);
                }
            }
        }

        // A null map or an empty task ID returns an empty list before either delegate is called.
        if (taskId == Guid.Empty || blockerIdsByTaskId == null) return openBlockerIds;

        // The task's own blockers come first, then each ancestor's from nearest to farthest, which
        // sets the order of the returned list.
        AddOpenBlockers(taskId, null);

        HashSet<Guid> visited = new() { taskId };
        Guid? parentId = getParentId(taskId);
        while (parentId.HasValue && parentId.Value != Guid.Empty && visited.Count <= MaxDepth && visited.Add(parentId.Value))
        {
            AddOpenBlockers(parentId.Value, parentId.Value);
            parentId = getParentId(parentId.Value);
        }

        return openBlockerIds;
    }

    /// <summary>
    /// Starts at the parent, so a task is never its own descendant; returns false when the chain
    /// ends, reaches Guid.Empty, repeats a task or passes the cap.
    /// </summary>
    public static bool IsDescendantOf(Guid taskId, Guid ancestorId, Func<Guid, Guid?> getParentId)
    {
        if (getParentId == null) throw new ArgumentNullException(nameof(getParentId));

        HashSet<Guid> visited = new() { taskId };
        for (Guid? parentId = getParentId(taskId);
             parentId.HasValue && parentId.Value != Guid.Empty && visited.Count <= MaxDepth && visited.Add(parentId.Value);
             parentId = getParentId(parentId.Value))
        {
            if (parentId.Value == ancestorId) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns task IDs for explicitly selected tasks plus all currently parented descendants.
    /// </summary>
    public static HashSet<Guid> ExpandWithDescendants<TTask>(
        IEnumerable<Guid> taskIds,
        IEnumerable<TTask> tasks,
        Func<TTask, Guid> getId,
        Func<TTask, Guid?> getParentId)
    {
        if (getId == null) throw new ArgumentNullException(nameof(getId));
        if (getParentId == null) throw new ArgumentNullException(nameof(getParentId));

        var childrenByParent = (tasks ?? Enumerable.Empty<TTask>())
            .Where(task => task != null && getParentId(task).HasValue && getParentId(task).Value != Guid.Empty)
            .GroupBy(task => getParentId(task).Value)
            .ToDictionary(group => group.Key, group => group.Select(getId).ToList());

        HashSet<Guid> result = new();
        // Depth-first walk from the non-empty selected IDs, which are returned even when they are
        // absent from tasks.
        Stack<Guid> stack = new((taskIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty));
        while (stack.Count > 0)
        {
            Guid current = stack.Pop();
            // result doubles as the visited set, so repeated IDs and parent cycles are expanded
            // only once.
            if (!result.Add(current)) continue;
            if (!childrenByParent.TryGetValue(current, out List<Guid> children)) continue;
            foreach (Guid child in children)
            {
                stack.Push(child);
            }
        }

        return result;
    }
}

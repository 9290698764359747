/*
 * Selects which templates to instantiate from a root: the root, all its descendants, and
 * transitively every dependency along with that dependency's descendants. Templates are first
 * sorted by sort order and then title, indexed by id and grouped by parent. A breadth-first queue
 * then expands the dependencies of each newly selected template, and the result keeps the sorted
 * order.
 */
namespace Ixrovik.Tasks;

public static class TaskTemplateInstantiationClosure
{
    public static List<TTemplate> Select<TTemplate>(
        IEnumerable<TTemplate> templates,
        Guid rootTemplateId,
        Func<TTemplate, Guid> getId,
        Func<TTemplate, Guid?> getParentId,
        Func<TTemplate, IEnumerable<Guid>> getDependencyIds,
        Func<TTemplate, int> getSortOrder,
        Func<TTemplate, string?> getTitle)
    {
        // An empty root returns nothing before the delegates are checked.
        if (rootTemplateId == Guid.Empty)
        {
            return [];
        }

        ArgumentNullException.ThrowIfNull(getId);
        ArgumentNullException.ThrowIfNull(getParentId);
        ArgumentNullException.ThrowIfNull(getDependencyIds);
        ArgumentNullException.ThrowIfNull(getSortOrder);
        ArgumentNullException.ThrowIfNull(getTitle);

        List<TTemplate> sorted = (templates ?? Enumerable.Empty<TTemplate>())
            .Where(template => template is not null && getId(template) != Guid.Empty)
            .OrderBy(getSortOrder)
            .ThenBy(template => getTitle(template), StringComparer.InvariantCultureIgnoreCase)
            .ToList();

        // ToDictionary throws on a repeated id, so non-empty ids must be unique.
        Dictionary<Guid, TTemplate> definitionsById = sorted.ToDictionary(getId, template => template);
        // A root missing from the list yields an empty result.
        if (!definitionsById.ContainsKey(rootTemplateId))
        {
            return [];
        }

        // Children are grouped under a non-empty parent id, and each list is kept in
        // sort-order-then-title order.
        Dictionary<Guid, List<TTemplate>> childrenByParentId = sorted
            .Where(template => getParentId(template) is { } parentId && parentId != Guid.Empty)
            .GroupBy(template => getParentId(template)!.Value)
            .ToDictionary(group => group.Key, group => group
                .OrderBy(getSortOrder)
                .ThenBy(template => getTitle(template), StringComparer.InvariantCultureIgnoreCase)
                .ToList());

        HashSet<Guid> selectedIds = [];
        Queue<Guid> queue = [];
        SelectWithAncestors(rootTemplateId);

        while (queue.Count > 0)
        {
            Guid templateId = queue.Dequeue();
            if (!definitionsById.TryGetValue(templateId, out TTemplate? definition))
            {
                continue;
            }

            // A null dependency list counts as empty; unknown dependency ids are ignored by
            // SelectWithAncestors.
            foreach (Guid dependencyId in (getDependencyIds(definition) ?? Enumerable.Empty<Guid>()).Distinct())
            {
                SelectWithAncestors(dependencyId);
            }
        }

        // The output follows the global sort, not the order in which templates were found.
        return sorted.Where(template => selectedIds.Contains(getId(template))).ToList();

        void SelectWithAncestors(Guid templateId)
        {
            if (!definitionsById.ContainsKey(templateId))
            {
                return;
            }

            // Only newly added ids are queued, so the dependencies of each template are expanded
            // once.
            if (selectedIds.Add(templateId))
            {
                queue.Enqueue(templateId);
            }

            if (!childrenByParentId.TryGetValue(templateId, out List<TTemplate>? children))
            {
                return;
            }

            foreach (TTemplate child in children)
            {
                // Recursion selects the whole subtree: a root R with child C and grandchild G
                // selects R, C and G, and queues all three for dependency expansion.
                SelectWithAncestors(getId(child));
            }
        }
    }
}

/*
 * Builds a graph of templates from caller-supplied accessors and uses it to decide which templates
 * can be materialized. Build indexes templates by id and records parent and dependency links. It
 * treats templates that directly depend on a decision-point template as that decision point's
 * option roots. Everything reachable downstream of an option root, through child or dependency
 * edges, is marked deferred and tagged with its decision point and option root.
 * ComputeMaterializableTemplateIds then repeats passes over all definitions, adding a template
 * once its decision ancestors have a selected option root and its parent and dependencies are
 * already in the set.
 */
namespace Ixrovik.Tasks;

public static class DecisionPointBranchGraph
{
    public static DecisionPointBranchGraph<TTemplate> Build<TTemplate>(
        IEnumerable<TTemplate> templates,
        Func<TTemplate, Guid> getId,
        Func<TTemplate, Guid?> getParentId,
        Func<TTemplate, IEnumerable<Guid>> getDependencyIds,
        Func<TTemplate, bool> isDecisionPoint)
    {
        // The four accessors are required and checked up front; a null templates sequence is
        // instead treated as empty.
        if (getId == null) throw new ArgumentNullException(nameof(getId));
        if (getParentId == null) throw new ArgumentNullException(nameof(getParentId));
        if (getDependencyIds == null) throw new ArgumentNullException(nameof(getDependencyIds));
        if (isDecisionPoint == null) throw new ArgumentNullException(nameof(isDecisionPoint));

        // Null templates and templates whose id is Guid.Empty are dropped before anything is
        // indexed.
        var templateList = (templates ?? Enumerable.Empty<TTemplate>())
            .Where(template => template != null && getId(template) != Guid.Empty)
            .ToList();
        // ToDictionary throws ArgumentException if two kept templates share an id.
        var graph = new DecisionPointBranchGraph<TTemplate>(templateList.ToDictionary(getId, template => template));
        // Option edges hold only dependency links and are used to find option roots; tree edges
        // hold both parent-child and dependency links and are used for the downstream walk.
        var optionEdgesByParentId = new Dictionary<Guid, List<Guid>>();
        var treeEdgesByParentId = new Dictionary<Guid, List<Guid>>();

        foreach (var template in templateList)
        {
            var templateId = getId(template);
            var parentId = getParentId(template);
            // A parent is recorded only if it is non-empty, is not the template itself, and is one
            // of the kept templates; otherwise the template has no parent requirement.
            if (parentId.HasValue && parentId.Value != Guid.Empty && parentId.Value != templateId && graph.DefinitionsById.ContainsKey(parentId.Value))
            {
                graph.ParentIdByTemplateId[templateId] = parentId.Value;
                AddEdge(treeEdgesByParentId, parentId.Value, templateId);
            }

            // A null accessor result counts as no dependencies, and the stored list names only
            // other known templates, each once.
            var dependencies = (getDependencyIds(template) ?? Enumerable.Empty<Guid>())
                .Where(dependsOnId => dependsOnId != Guid.Empty && dependsOnId != templateId && graph.DefinitionsById.ContainsKey(dependsOnId))
                .Distinct()
                .ToList();
            graph.DependencyIdsByTemplateId[templateId] = dependencies;

            foreach (var dependsOnId in dependencies)
            {
                AddEdge(optionEdgesByParentId, dependsOnId, templateId);
                AddEdge(treeEdgesByParentId, dependsOnId, templateId);
            }
        }

        // Runs after the first loop so that option and tree edges are complete for every template.
        foreach (var decisionPoint in templateList.Where(isDecisionPoint))
        {
            var decisionPointId = getId(decisionPoint);
            // Example: if A and B each list decision point D as a dependency, D's option roots are
            // [A, B], in the order their edges were added.
            var optionRootIds = optionEdgesByParentId.TryGetValue(decisionPointId, out var optionIds)
                ? optionIds.ToList()
                : new List<Guid>();
            graph.OptionRootsByDecisionPointIdInternal[decisionPointId] = optionRootIds;

            // The walk yields the option root itself as well as its descendants; a template
            // reachable from several roots or decision points records each pair.
            foreach (var optionRootId in optionRootIds)
            {
                foreach (var deferredTemplateId in TraverseDownstream(optionRootId, treeEdgesByParentId))
                {
                    graph.DeferredTemplateIds.Add(deferredTemplateId);
                    graph.RecordDecisionAncestor(deferredTemplateId, decisionPointId, optionRootId);
                }
            }
        }

        return graph;
    }

    /// <summary>
    /// Creates the list on first use and ignores a repeated edge.
    /// </summary>
    private static void AddEdge(IDictionary<Guid, List<Guid>> edges, Guid fromId, Guid toId)
    {
        if (!edges.TryGetValue(fromId, out var list))
        {
            list = new List<Guid>();
            edges[fromId] = list;
        }

        if (!list.Contains(toId))
        {
            list.Add(toId);
        }
    }

    /// <summary>
    /// Iterative depth-first walk whose visited set stops cycles and shared descendants from being
    /// yielded more than once per call; results are produced lazily.
    /// </summary>
    private static IEnumerable<Guid> TraverseDownstream(Guid startTemplateId, IReadOnlyDictionary<Guid, List<Guid>> downstreamByTemplateId)
    {
        var visited = new HashSet<Guid>();
        var stack = new Stack<Guid>();
        stack.Push(startTemplateId);
        while (stack.Count > 0)
        {
            var templateId = stack.Pop();
            if (!visited.Add(templateId))
            {
                continue;
            }

            yield return templateId;

            if (downstreamByTemplateId.TryGetValue(templateId, out var childIds))
            {
                foreach (var childId in childIds)
                {
                    stack.Push(childId);
                }
            }
        }
    }
}

public sealed class DecisionPointBranchGraph<TTemplate>
{
    /// <summary>
    /// Template id to decision point id to the option roots through which that template is reached
    /// from that decision point.
    /// </summary>
    private readonly Dictionary<Guid, Dictionary<Guid, HashSet<Guid>>> _decisionAncestorOptionRootsByTemplateId = new();

    public HashSet<Guid> DeferredTemplateIds { get; } = new();

    internal Dictionary<Guid, List<Guid>> OptionRootsByDecisionPointIdInternal { get; } = new();
    internal Dictionary<Guid, Guid> ParentIdByTemplateId { get; } = new();
    internal Dictionary<Guid, List<Guid>> DependencyIdsByTemplateId { get; } = new();

    internal DecisionPointBranchGraph(Dictionary<Guid, TTemplate> definitionsById)
    {
        DefinitionsById = definitionsById ?? new Dictionary<Guid, TTemplate>();
    }

    public IReadOnlyDictionary<Guid, TTemplate> DefinitionsById { get; }

    public IReadOnlyDictionary<Guid, List<Guid>> OptionRootsByDecisionPointId => OptionRootsByDecisionPointIdInternal;

    /// <summary>
    /// Creates the nested dictionary and set on demand; recording the same option root twice has no
    /// effect.
    /// </summary>
    internal void RecordDecisionAncestor(Guid templateId, Guid decisionPointId, Guid optionRootId)
    {
        if (!_decisionAncestorOptionRootsByTemplateId.TryGetValue(templateId, out var decisionAncestors))
        {
            decisionAncestors = new Dictionary<Guid, HashSet<Guid>>();
            _decisionAncestorOptionRootsByTemplateId[templateId] = decisionAncestors;
        }

        if (!decisionAncestors.TryGetValue(decisionPointId, out var selectedRoots))
        {
            selectedRoots = new HashSet<Guid>();
            decisionAncestors[decisionPointId] = selectedRoots;
        }

        selectedRoots.Add(optionRootId);
    }

    /// <summary>
    /// A template with no decision ancestors is satisfied. Otherwise, for each decision point, the
    /// caller's selected roots must share at least one root with the recorded ones; a null map,
    /// missing entry or null set fails. Example: template reached from D only via A, selection {D:
    /// {B}} gives false, {D: {A, B}} gives true.
    /// </summary>
    public bool AreDecisionAncestorsSatisfied(Guid templateId, IReadOnlyDictionary<Guid, HashSet<Guid>> selectedOptionRootsByDecisionPointId)
    {
        if (!_decisionAncestorOptionRootsByTemplateId.TryGetValue(templateId, out var decisionAncestors) || decisionAncestors.Count == 0)
        {
            return true;
        }

        foreach (var decisionAncestor in decisionAncestors)
        {
            if (selectedOptionRootsByDecisionPointId == null ||
                !selectedOptionRootsByDecisionPointId.TryGetValue(decisionAncestor.Key, out var selectedRoots) ||
                selectedRoots == null ||
                !selectedRoots.Overlaps(decisionAncestor.Value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The input set is copied, not changed. Passes repeat until one adds nothing. Example: if C
    /// has parent P and P has no requirements, a pass that visits C before P adds only P, and the
    /// next pass adds C.
    /// </summary>
    public HashSet<Guid> ComputeMaterializableTemplateIds(ISet<Guid> existingTemplateIds, IReadOnlyDictionary<Guid, HashSet<Guid>> selectedOptionRootsByDecisionPointId)
    {
        // Existing ids stay in the result even if they are unknown or their decision ancestors are
        // unsatisfied.
        var materializedTemplateIds = new HashSet<Guid>(existingTemplateIds ?? new HashSet<Guid>());
        var changed = true;

        while (changed)
        {
            changed = false;

            foreach (var templateId in DefinitionsById.Keys)
            {
                if (materializedTemplateIds.Contains(templateId) ||
                    !AreDecisionAncestorsSatisfied(templateId, selectedOptionRootsByDecisionPointId))
                {
                    continue;
                }

                if (ParentIdByTemplateId.TryGetValue(templateId, out var parentId) &&
                    !materializedTemplateIds.Contains(parentId))
                {
                    continue;
                }

                if (DependencyIdsByTemplateId.TryGetValue(templateId, out var dependencyIds) &&
                    dependencyIds.Any(dependsOnId => !materializedTemplateIds.Contains(dependsOnId)))
                {
                    continue;
                }

                materializedTemplateIds.Add(templateId);
                changed = true;
            }
        }

        return materializedTemplateIds;
    }
}

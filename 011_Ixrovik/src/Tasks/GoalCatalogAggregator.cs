/*
 * Merges templates into one result: display specs from the definitions of every distinct template,
 * plus the enabled definition ids of one selected template.
 */
namespace Ixrovik.Tasks;

public static class GoalCatalogAggregator
{
    public static Result Aggregate(Guid? selectedTemplateId, IEnumerable<Template> templates)
    {
        var result = new Result();
        // Null templates are skipped, and when ids repeat only the first template in input order
        // is kept.
        var materialized = (templates ?? Enumerable.Empty<Template>())
            .Where(template => template != null)
            .GroupBy(template => template.Id)
            .Select(group => group.First())
            .ToList();

        foreach (var template in materialized)
        {
            foreach (var definition in (template.Definitions ?? Array.Empty<Definition>()))
            {
                // Specs are collected even from disabled templates and definitions; the key is the
                // definition id as a string, so a later definition with the same id overwrites an
                // earlier spec.
                if (definition != null && !string.IsNullOrWhiteSpace(definition.DisplaySpec))
                {
                    result.DisplaySpecs[definition.Id.ToString()] = definition.DisplaySpec;
                }
            }
        }

        var materializedSelection = selectedTemplateId.HasValue
            ? materialized.FirstOrDefault(template => template.Id == selectedTemplateId.Value)
            : null;

        // With no selection, no matching template, or a disabled selected template,
        // CatalogDefinitionIds stays empty.
        if (materializedSelection != null && !materializedSelection.Disabled)
        {
            result.CatalogDefinitionIds = (materializedSelection.Definitions ?? Array.Empty<Definition>())
                .Where(definition => definition != null && !definition.Disabled)
                .Select(definition => definition.Id)
                .ToList();
        }

        return result;
    }

    public sealed class Result
    {
        public List<Guid> CatalogDefinitionIds { get; set; } = new();
        public Dictionary<string, string> DisplaySpecs { get; set; } = new();
    }

    public sealed class Template
    {
        public Guid Id { get; set; }
        public bool Disabled { get; set; }
        public IReadOnlyList<Definition> Definitions { get; set; } = Array.Empty<Definition>();
    }

    public sealed class Definition
    {
        public Guid Id { get; set; }
        public bool Disabled { get; set; }
        public string DisplaySpec { get; set; }
    }
}

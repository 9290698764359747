/*
 * Collects insert options for a parent item by running the registered contributors in ascending
 * Order, each one appending to a single shared list. InsertOptionDto is the flat record that
 * contributors fill in. The service only creates the list and decides which contributors run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Operations;

namespace Ixrovik.InsertOptions;

public class InsertOptionDto
{
    public string TypeId { get; set; }
    public string Name { get; set; }
    public string Icon { get; set; }
    public string Svg { get; set; }
    public string Thumbnail { get; set; }
    public List<Guid> CompatibleTypeIds { get; set; }
    public string Group { get; set; }
    public bool IsInvalid { get; set; }
    public string Message { get; set; }

    public bool HasLayout { get; set; }

    public bool IsCommandTemplate { get; set; }

    public string Command { get; set; }

    public object Action { get; set; }
}

public class InsertOptionsService
{
    private readonly IReadOnlyList<IInsertOptionsContributor> _contributors;

    public InsertOptionsService(IEnumerable<IInsertOptionsContributor> contributors)
    {
        // A null contributor set becomes empty. Sorting once here fixes the run order, so
        // lower-Order contributors add their options first and later ones can see them.
        _contributors = (contributors ?? Enumerable.Empty<IInsertOptionsContributor>())
            .OrderBy(contributor => contributor.Order)
            .ToList();
    }

    protected IReadOnlyList<IInsertOptionsContributor> Contributors => _contributors;

    public virtual List<InsertOptionDto> GetOptions(string storeId, Guid parentId)
    {
        var options = new List<InsertOptionDto>();
        if (string.IsNullOrWhiteSpace(storeId) || parentId == Guid.Empty)
        {
            return options;
        }

        // When only an id is known, just contributors that also implement the id-based interface
        // take part. A blank store id or an empty Guid has already returned an empty list.
        foreach (var contributor in _contributors.OfType<IInsertOptionsIdContributor>())
        {
            contributor.Contribute(parentId, options);
        }

        return options;
    }

    public virtual List<InsertOptionDto> GetOptions(Ixrovik.Content.ContentItemDescriptor parent)
    {
        var options = new List<InsertOptionDto>();
        if (parent == null)
        {
            return options;
        }

        foreach (var contributor in _contributors)
        {
            contributor.Contribute(parent, options);
        }

        return options;
    }
}

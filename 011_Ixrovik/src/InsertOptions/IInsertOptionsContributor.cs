using System.Collections.Generic;
using Ixrovik.Content;

namespace Ixrovik.InsertOptions;

/// <summary>
/// Item-scoped insert-option contributor: reads the parent item and appends
/// options directly to the supplied list.
/// </summary>
public interface IInsertOptionsContributor
{
    /// <summary>
    /// Sort key for running contributors.
    /// </summary>
    int Order { get; }
    /// <summary>
    /// Appends options to the supplied list for this parent.
    /// </summary>
    void Contribute(Ixrovik.Content.ContentItemDescriptor parent, List<InsertOptionDto> options);
}

/// <summary>
/// Id-scoped insert-option contributor: supplies options for an item identified
/// only by id, with no model object present.
/// </summary>
public interface IInsertOptionsIdContributor
{
    /// <summary>
    /// Adds options when only the parent id is known.
    /// </summary>
    void Contribute(System.Guid parentId, List<InsertOptionDto> options);
}

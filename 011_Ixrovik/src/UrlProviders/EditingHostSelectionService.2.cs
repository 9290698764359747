using Ixrovik.Content.Contracts;
using Ixrovik.Content.Workflows;

namespace Ixrovik.UrlProviders;

/// <summary>Native adapter for the retired descriptor-era editing-host selector.</summary>
public interface IEditingHostSelectionService
{
    /// <summary>
    /// Has the same signature as IEditingHostResolver.TryResolve, and yields null when nothing is
    /// selected.
    /// </summary>
    EditingHostSelection? TryResolve(ContentRef page, string? place, string? siteName);
}

public interface IRenderDatabaseNameResolver
{
    /// <summary>
    /// Yields null when no render database name can be worked out for the item.
    /// </summary>
    string? Resolve(Content.ContentItemDescriptor item);
}

using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Query;

/// <summary>Evaluates a query expression into ordered item references.</summary>
public interface IQueryLanguageExtension : IContentExtension
{
    /// <summary>
    /// Results keep the order the expression yields, resolved relative to the context item.
    /// </summary>
    IReadOnlyList<ContentStub> Select(global::Ixrovik.Content.Contracts.ContentRef context, string expression);
}

/// <summary>A behaviour serving editor entries reads over items below its scopes.</summary>
public interface IEntryQueryExtension : IContentExtension
{
    /// <summary>True when the scope belongs to a behaviour that serves.</summary>
    bool Serves(Guid scopeId);

    /// <summary>The permitted templates below one scope.</summary>
    ContentQueryTypesResult TypesBelow(Guid scopeId);

    /// <summary>True when the behaviour lists scope paths.</summary>
    bool ListsPaths { get; }

    /// <summary>
    /// Only scopes for which Serves returns true should be routed here.
    /// </summary>
    Task<ContentQueryResult> EntriesAsync(
        ContentQueryRequest request, CancellationToken cancellationToken = default);
}

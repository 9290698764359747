namespace Ixrovik.Search;

/// <summary>
/// Marks a result processor that enforces read authorisation: when it fails, the search returns
/// no results instead of skipping it.
/// </summary>
public interface IAuthorizationSearchResultProcessor
{
}

/*
 * Implements the invalidator contract with four methods that ignore their arguments and return at
 * once; Instance is one shared object.
 */
namespace Ixrovik.Changes;

public sealed class NoContentCacheInvalidator : IContentCacheInvalidator
{
    public static readonly NoContentCacheInvalidator Instance = new();

    public void InvalidateAll()
    {
    }

    public void InvalidateDatabase(string databaseName)
    {
    }

    public void InvalidateItem(string databaseName, Guid itemId)
    {
    }

    public void InvalidatePaths(string databaseName)
    {
    }
}

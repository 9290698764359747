/*
 * Resolves editor-referenced items by database name with an id or path and an optional language,
 * and lists site start paths.
 */
namespace Ixrovik.Content.Editor
{
    public interface IEditorReferenceResolver
    {
        bool HasDatabase(string databaseName);

        EditorReferencedItem? Resolve(
            string databaseName,
            Guid itemId,
            string? languageName);

        EditorReferencedItem? ResolveByPath(
            string databaseName,
            string path,
            string? languageName);

        IReadOnlyList<string> GetSiteStartPaths();
    }
}

namespace Ixrovik.Operations;

/// <summary>
/// Materializes the candidate targets for one field's lookup source.
/// </summary>
public interface ILookupOptionsProvider
{
    /// <summary>Whether this provider owns the given field type's lookup source shape.</summary>
    bool Handles(string fieldType);

    /// <summary>
    /// The values a reference of the field may legitimately name. Null when the source cannot be
    /// materialized.
    /// </summary>
    IList<LookupSourceOption> GetOptions(Ixrovik.Content.ContentItemDescriptor item, string lookupSource,
        string fieldType);
}

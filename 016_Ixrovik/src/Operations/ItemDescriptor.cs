namespace Ixrovik.Operations;

/// <summary>
/// Equality uses only Id, Language and Version. Name, Path and Database play no part in Equals
/// or GetHashCode.
/// </summary>
[PreserveNames]
public class ItemDescriptor : IEqualityComparer<ItemDescriptor>
{
    public ItemDescriptor() { }

    /// <summary>The current version (0) of the item in the language.</summary>
    public ItemDescriptor(Guid id, string language) : this(id, language, 0) { }

    public ItemDescriptor(Guid id, string language, int versionNumber)
    {
        // Guid.ToString() gives the lowercase hyphenated form, so Ids compare with ordinal string
        // equality.
        this.Id = id.ToString();
        this.Language = language;
        this.Version = versionNumber;
    }

    public string Id { get; set; }
    public string Language { get; set; }
    public int Version { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public string Database { get; set; }
    public string NativeId { get; set; }

    /// <summary>
    /// This is IEqualityComparer, not an Equals override, so dictionaries and Distinct use it
    /// only when an instance is passed as the comparer.
    /// </summary>
    public bool Equals(ItemDescriptor x, ItemDescriptor y)
    {
        if (ReferenceEquals(x, y))
            return true;
        if (x == null)
            return false;
        if (y == null)
            return false;
        if (x.GetType() != y.GetType())
            return false;
        return x.Id == y.Id && x.Language == y.Language && x.Version == y.Version;
    }

    public int GetHashCode(ItemDescriptor obj)
    {
        unchecked
        {
            var hashCode = 17;
            // Id must be non-null here, while a null Language hashes as 0.
            hashCode = hashCode * 23 + obj.Id.GetHashCode();
            hashCode = hashCode * 23 + (obj.Language != null ? obj.Language.GetHashCode() : 0);
            hashCode = hashCode * 23 + obj.Version.GetHashCode();
            return hashCode;
        }
    }
}

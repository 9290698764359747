namespace Ixrovik.Content.Contracts;

/// <summary>What a reference field may link to.</summary>
public sealed class ContentLinkTargets
{
    /// <summary>The kind of reference the field holds.</summary>
    public ContentReferenceKind Kind { get; }

    /// <summary>The target types the reference may name; empty where none are stated.</summary>
    public IReadOnlyList<ContentLinkTargetType> Types { get; }

    /// <summary>True where the targets may only be items placed in the content tree.</summary>
    public bool PlacedInTree { get; }

    /// <summary>Creates a targets statement; the type keys are the distinct keys, first key first.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="kind"/> names no defined kind.</exception>
    /// <exception cref="ArgumentException">A target type is null.</exception>
    public ContentLinkTargets(ContentReferenceKind kind, IEnumerable<ContentLinkTargetType>? types, bool placedInTree)
    {
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }
        Kind = kind;
        // Targets are distinct by type key alone, compared ordinally; a later entry with the same
        // key but another display name is dropped.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var distinct = new List<ContentLinkTargetType>();
        // Null types give an empty list, so Types is never null.
        foreach (var type in types ?? Array.Empty<ContentLinkTargetType>())
        {
            if (type == null)
            {
                throw new ArgumentException("A target type is a type; null is not one.", nameof(types));
            }
            if (seen.Add(type.TypeKey))
            {
                distinct.Add(type);
            }
        }
        Types = distinct.AsReadOnly();
        PlacedInTree = placedInTree;
    }
}

/// <summary>One type a reference field may name — its key beside the name shown for it.</summary>
public sealed class ContentLinkTargetType
{
    /// <summary>The target type's key.</summary>
    public string TypeKey { get; }

    /// <summary>The target type's display name where one is named, otherwise the key itself.</summary>
    public string DisplayName { get; }

    /// <summary>Creates a target type; a blank display name is the key itself.</summary>
    public ContentLinkTargetType(string typeKey, string? displayName = null)
    {
        TypeKey = Utils.ContentArguments.Required(typeKey, nameof(typeKey));
        // Unlike the field view's display name, a whitespace-only display name also falls back to
        // the key here.
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? TypeKey : displayName!;
    }
}

namespace Ixrovik.Content.Contracts;

/// <summary>
/// Where, between shared and owned, one lookup is allowed to choose from. <see cref="ContentPageRequest.Scope"/>
/// carries it, so the filter applies above range truncation and its continuation means the same
/// filtered stream. A source that cannot filter the stream before it pages say NotSupported
/// instead: filtering the page a client asked for would silently answer a different question (each page
/// of the options above holds items of more than one owner, and could hold none), and every
/// other reason to choose an owner names the narrowing a client may do.
/// </summary>
public sealed class ContentLookupScope
{
    /// <summary>
    /// Only the three factories construct a scope. This keeps Owner non-null exactly when Kind is
    /// OwnedBy.
    /// </summary>
    private ContentLookupScope(ContentLookupScopeKind kind, ContentRef? owner)
    {
        Kind = kind;
        Owner = owner;
    }

    /// <summary>The ordinary question: every component of the source that answers it.</summary>
    public static ContentLookupScope All { get; } = new ContentLookupScope(ContentLookupScopeKind.All, null);

    /// <summary>Only the source's shared components — none of them owned by anything.</summary>
    public static ContentLookupScope Shared { get; } = new ContentLookupScope(ContentLookupScopeKind.Shared, null);

    /// <summary>Only the source's components owned by <paramref name="page"/> — a design of
    /// that page. The owner is named as the reference a layout header holds, exactly as the
    /// owned-rename request names it.</summary>
    public static ContentLookupScope OwnedBy(ContentRef page)
    {
        // An OwnedBy scope without an owner is refused at construction, so Admits and ToString can
        // dereference Owner without a null check.
        return new ContentLookupScope(ContentLookupScopeKind.OwnedBy, page
            ?? throw new ArgumentNullException(nameof(page)));
    }

    public ContentLookupScopeKind Kind { get; }

    /// <summary>The owning page; null for the other kinds.</summary>
    public ContentRef? Owner { get; }

    /// <summary>Whether a component whose owner is <paramref name="owner"/> belongs under this
    /// scope. The owner agrees when it is the same page; a store holding a page under two
    /// stores' names agrees about it when it names it the same way both times.</summary>
    public bool Admits(ContentRef? owner)
    {
        // Any kind other than All or Shared is treated as OwnedBy.
        switch (Kind)
        {
            case ContentLookupScopeKind.All:
                return true;
            case ContentLookupScopeKind.Shared:
                return owner == null;
            default:
                // Ownership matches on the item id plus an ordinal, case-sensitive store id. The
                // same item named under a differently spelled store id is not admitted. A shared
                // component, with a null owner, never matches an owned scope.
                return owner != null && owner.ItemId == Owner!.ItemId
                    && string.Equals(owner.StoreId, Owner.StoreId, StringComparison.Ordinal);
        }
    }

    public override string ToString()
    {
        switch (Kind)
        {
            case ContentLookupScopeKind.All: return "all";
            case ContentLookupScopeKind.Shared: return "shared";
            // The "D" format prints the hyphenated form of the id without braces.
            default: return "owned:" + Owner!.ItemId.ToString("D");
        }
    }
}

namespace Ixrovik.Contentful;

/// <summary>Whose view a snapshot holds: the service credential's or one person's.</summary>
public enum ContentfulSnapshotScope
{
    Service,
    Person,
}

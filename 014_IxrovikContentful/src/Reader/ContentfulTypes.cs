/*
 * Shared Reader enums for resource kinds, issued id kinds and filter operators.
 */
namespace Ixrovik.Contentful.Reader;

public enum ContentfulResourceKind
{
    Entry,
    Asset,
}

/// <summary>
/// Values start at one, so a default zero matches no member.
/// </summary>
public enum ContentfulIssuedIdKind
{
    Entry = 1,
    Asset = 2,
    Blob = 3,
}

public enum ContentfulFilterOperator
{
    Equals,
    In,
    Exists,
    Missing,
    LinksTo,
    LinksToAny,
}

namespace Ixrovik.Contentful;

/// <summary>
/// Names which API a value observation came from.
/// </summary>
public enum ContentfulValueSource
{
    /// <summary>
    /// Management sits apart from the delivery and preview APIs, which serve content over different
    /// endpoints.
    /// </summary>
    Management,
    Delivery,
    Preview,
}

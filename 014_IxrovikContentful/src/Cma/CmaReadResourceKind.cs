namespace Ixrovik.Contentful.Cma;

/// <summary>The kind of resource a CMA read targets.</summary>
internal enum CmaReadResourceKind
{
    /// <summary>
    /// Tells which resource kind a management-API read targets.
    /// </summary>
    Entry,
    Asset,
    ContentType,
    Locale,
}

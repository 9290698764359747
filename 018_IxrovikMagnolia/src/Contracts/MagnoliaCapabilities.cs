/*
 * Exposes three member-less singleton classes, each standing for a set of Magnolia capabilities:
 * reading hierarchy, locales and layout; uploading media; and publishing.
 */
namespace Ixrovik.Magnolia.Contracts;

/// <summary>Чтение иерархии, локалей и layout в Magnolia.</summary>
internal sealed class MagnoliaStoreStatement : IMagnoliaHierarchyReadStatement, IMagnoliaLocalesStatement, IMagnoliaLayoutReadStatement
{
    /// <summary>
    /// With the constructor private, Instance is the only object of this class, so every caller
    /// shares it.
    /// </summary>
    private MagnoliaStoreStatement() { }

    public static MagnoliaStoreStatement Instance { get; } = new MagnoliaStoreStatement();
}

/// <summary>Загрузка медиа в Magnolia.</summary>
internal sealed class MagnoliaMediaStatement : IMagnoliaMediaUploadStatement
{
    private MagnoliaMediaStatement() { }

    public static MagnoliaMediaStatement Instance { get; } = new MagnoliaMediaStatement();
}

/// <summary>Публикация в Magnolia.</summary>
internal sealed class MagnoliaPublishingStatement : IMagnoliaPublishingStatement
{
    private MagnoliaPublishingStatement() { }

    public static MagnoliaPublishingStatement Instance { get; } = new MagnoliaPublishingStatement();
}

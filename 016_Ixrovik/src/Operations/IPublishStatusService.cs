/*
 * Compares publication state per publish target, either for one item version given by database, id
 * and language, or for many ContentRef items at once, and groups published targets by version.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

/// <summary>How a publication edition compares with the current item and published targets.</summary>
public enum PublishComparisonStatus
{
    Published,
    NotPublished,
    LanguageNotPublished,
    VersionMismatch,
    RevisionMismatch,
    NameMismatch,
    Restricted,
    StalePublished,
    NotValidVersion,
    Archived,
    Unknown,
}

public interface IPublishStatusService
{
    IReadOnlyList<PublishTargetComparison> GetTargetComparisons(
        string databaseName, Guid itemId, string languageName, int version = 0);
    IReadOnlyDictionary<ContentRef, IReadOnlyList<PublishTargetComparison>> GetTargetComparisons(
        IReadOnlyCollection<ContentRef> items);

    /// <summary>
    /// Keyed by version number, with a list of strings for each version; version defaults to 0 when
    /// omitted.
    /// </summary>
    Dictionary<int, List<string>> GetPublishedTargetsByVersion(
        string databaseName, Guid itemId, string languageName, int version = 0);
}

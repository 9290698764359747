/*
 * Turns the publish comparisons for one version of a content item into state records keyed by
 * publish target. The descriptor overload passes the item's store, id, language and version to the
 * explicit overload. That overload resolves the publish status service, fetches one comparison per
 * target and maps each one through StateOf. StateOf picks a string code and attaches only the
 * version, name or detail fields that fit that status.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik;

public class PublishWarningHelper
{
    public static Dictionary<string, PublishTargetState> GetPublishStates(ContentItemDescriptor item)
    {
        return GetPublishStates(item.StoreId, item.Id, item.LanguageName, item.Version);
    }

    public static Dictionary<string, PublishTargetState> GetPublishStates(string databaseName, Guid itemId, string languageName, int version)
    {
        var comparisons = Service().GetTargetComparisons(databaseName, itemId, languageName, version);
        var states = new Dictionary<string, PublishTargetState>();

        foreach (var value in comparisons)
        {
            // The indexer assignment means a repeated TargetKey keeps the last comparison's state
            // instead of throwing.
            states[value.TargetKey] = StateOf(version, value);
        }

        return states;
    }

    internal static PublishTargetState StateOf(int version, PublishTargetComparison value)
    {
        PublishTargetState result;
        switch (value.Status)
        {
            case PublishComparisonStatus.Published:
                result = State("published");
                break;
            case PublishComparisonStatus.StalePublished:
                result = State("stale-published", value.PublishedVersion);
                break;
            case PublishComparisonStatus.Restricted:
                result = State("restricted");
                break;
            case PublishComparisonStatus.NotPublished:
                result = State("not-published");
                break;
            case PublishComparisonStatus.LanguageNotPublished:
                result = State("language-not-published");
                break;
            case PublishComparisonStatus.NameMismatch:
                result = State("name-changed", publishedName: value.PublishedName);
                break;
            case PublishComparisonStatus.VersionMismatch:
                result = State("version-not-published", value.PublishedVersion);
                break;
            case PublishComparisonStatus.RevisionMismatch:
                result = State("changes-not-published");
                break;
            // The state depends on whether the target still holds the version asked for. With
            // version 3 and PublishedVersion 3 the code is "still-published-not-valid" with both
            // versions. Otherwise it is "not-valid-version" with only ValidVersion.
            case PublishComparisonStatus.NotValidVersion:
                result = value.PublishedVersion == version
                    ? State("still-published-not-valid", value.PublishedVersion, value.ValidVersion)
                    : State("not-valid-version", null, value.ValidVersion);
                break;
            case PublishComparisonStatus.Archived:
                result = State("archived");
                break;
            // Any status not listed above becomes "unknown" and carries the service's SpiDetail
            // text.
            default:
                result = State("unknown", detail: value.SpiDetail);
                break;
        }

        return result;
    }

    /// <summary>
    /// Detail that is null, empty or whitespace is stored as null, so a state carries Detail only
    /// when there is text.
    /// </summary>
    private static PublishTargetState State(string code, int? publishedVersion = null, int? validVersion = null, string publishedName = null, string detail = null)
    {
        return new PublishTargetState
        {
            Code = code,
            PublishedVersion = publishedVersion,
            ValidVersion = validVersion,
            PublishedName = publishedName,
            Detail = string.IsNullOrWhiteSpace(detail) ? null : detail
        };
    }

    private static IPublishStatusService Service()
    {
        // The service is resolved again on every GetPublishStates call; nothing is cached here.
        return NativeAdapterAccess.Resolve<IPublishStatusService>(null, "Native publish status");
    }
}

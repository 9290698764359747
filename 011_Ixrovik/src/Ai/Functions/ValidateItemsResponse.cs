using System.Collections.Generic;
using Ixrovik.Validation;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Response shape returned by the <c>validate_items</c> AI function.
///
/// Top-level aliases (language, mode, minLevel, maxItems, maxComponentsPerPage, timeBudgetMs,
/// notFound, notFoundCount) echo args back. The serializer config
/// `Newtonsoft.Json.NullValueHandling.Ignore` keeps optional aliases out of the wire when
/// unset.
/// </summary>
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public sealed class ValidateItemsResponse
{
    [JsonProperty("language")] public string? Language { get; set; }
    [JsonProperty("mode")] public string? Mode { get; set; }
    [JsonProperty("minLevel")] public string? MinLevel { get; set; }
    /// <summary>
    /// These ints are not nullable, so the ignore-null setting never drops them and they are
    /// written even when 0. Only the string and nullable members above and below can vanish from
    /// the output.
    /// </summary>
    [JsonProperty("maxItems")] public int MaxItems { get; set; }
    [JsonProperty("maxComponentsPerPage")] public int MaxComponentsPerPage { get; set; }
    [JsonProperty("timeBudgetMs")] public int TimeBudgetMs { get; set; }

    /// <summary>
    /// Must be assigned before serializing. If it is left null, the ignore-null setting silently
    /// drops the whole summary key instead of failing.
    /// </summary>
    [JsonProperty("summary")] public ValidateItemsSummary Summary { get; set; } = null!;
    /// <summary>
    /// Typed as object so one list can hold either full ValidatedPageGroup entries or
    /// CompactPageRecord entries from ToCompact. Each element is written with the shape of its
    /// runtime type, so consumers must check summary.compact to know which keys to expect.
    /// </summary>
    [JsonProperty("pages")] public List<object> Pages { get; set; } = new();

    [JsonProperty("notFound")] public List<string>? NotFound { get; set; }
    /// <summary>
    /// Nullable so that it is omitted together with NotFound when nothing was missing; set both or
    /// neither to keep them consistent.
    /// </summary>
    [JsonProperty("notFoundCount")] public int? NotFoundCount { get; set; }
}

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public sealed class ValidateItemsSummary
{
    [JsonProperty("pagesInScope")] public int PagesInScope { get; set; }
    /// <summary>
    /// Left null instead of an empty dictionary when there is nothing to report; an empty
    /// dictionary would still be written as {}.
    /// </summary>
    [JsonProperty("pagesByStatus")] public Dictionary<string, int>? PagesByStatus { get; set; }
    [JsonProperty("pagesByCoverage")] public Dictionary<string, int>? PagesByCoverage { get; set; }

    [JsonProperty("componentsValidated")] public int ComponentsValidated { get; set; }
    [JsonProperty("componentsSkippedNoVersion")] public int ComponentsSkippedNoVersion { get; set; }
    [JsonProperty("componentsShared")] public int ComponentsShared { get; set; }
    [JsonProperty("componentsAccessDenied")] public int ComponentsAccessDenied { get; set; }

    [JsonProperty("validatedItems")] public int ValidatedItems { get; set; }
    [JsonProperty("itemsWithFindings")] public int ItemsWithFindings { get; set; }
    [JsonProperty("findingCount")] public int FindingCount { get; set; }
    [JsonProperty("validatorErrors")] public Dictionary<string, int>? ValidatorErrors { get; set; }

    [JsonProperty("countsByLevel")] public Dictionary<string, int>? CountsByLevel { get; set; }
    [JsonProperty("severityCounts")] public Dictionary<string, int>? SeverityCounts { get; set; }

    [JsonProperty("durationMs")] public long DurationMs { get; set; }
    [JsonProperty("scopeTruncated")] public bool ScopeTruncated { get; set; }
    [JsonProperty("stopReason")] public string? StopReason { get; set; }
    [JsonProperty("outputTruncated")] public bool OutputTruncated { get; set; }

    // Compact-output markers — always present so AIs can detect the format up front.
    [JsonProperty("compact")] public bool Compact { get; set; }
    /// <summary>
    /// Plain ints, so they are written as 0 alongside compact=false. Readers can rely on the keys
    /// existing rather than on their presence.
    /// </summary>
    [JsonProperty("omittedFindings")] public int OmittedFindings { get; set; }
    [JsonProperty("omittedItemsWithFindings")] public int OmittedItemsWithFindings { get; set; }

    /// <summary>
    /// Suggested retry identifiers, grouped in one place per response. The AI uses these
    /// lists to call <c>validate_potential_issue</c>.
    /// </summary>
    [JsonProperty("retry")] public RetryLists? Retry { get; set; }

    /// <summary>
    /// Map of compact-key abbreviations to what they mean, so consumers can decode the
    /// answer without consulting docs. Keys: i=id, c=coverage,
    /// f=finding-count, s=status, cf=components-found, cv=components-validated,
    /// sf=shared-findings, se=shared-validator-errors, e=error-count, o=findings-omitted.
    /// </summary>
    [JsonProperty("compactKeys")] public Dictionary<string, string>? CompactKeys { get; set; }

    /// <summary>
    /// Hint that the verbose shared section was suppressed because every page's compact
    /// record already carries the relevant counts.
    /// </summary>
    [JsonProperty("sharedDetailsOmitted")] public bool? SharedDetailsOmitted { get; set; }
}

/// <summary>
/// Batched retry hints. Each descriptor carries id + language + version, grouped.
/// </summary>
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public sealed class RetryLists
{
    [JsonProperty("execution")] public List<RetryDescriptor>? Execution { get; set; }
    [JsonProperty("results")] public List<RetryDescriptor>? Results { get; set; }
    [JsonProperty("cappedCoverage")] public List<RetryDescriptor>? CappedCoverage { get; set; }
    /// <summary>True when even grouped retry hints were dropped.</summary>
    [JsonProperty("omitted")] public bool? Omitted { get; set; }
}

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public sealed class RetryDescriptor
{
    /// <summary>
    /// Required: the only key that identifies the retry target, and it is not omitted by intent.
    /// </summary>
    [JsonProperty("id")] public string Id { get; set; } = null!;
    [JsonProperty("language")] public string? Language { get; set; }
    [JsonProperty("version")] public int? Version { get; set; }
    /// <summary>
    /// Only meaningful for capped-coverage hints; leave null elsewhere so the key is omitted.
    /// </summary>
    [JsonProperty("componentsFound")] public int? ComponentsFound { get; set; }
}

/*
 * Holds one page's validation result as Newtonsoft.Json objects: identity, status, coverage,
 * component counters, errors, findings and per-component entries, plus a method that folds the
 * page into a short-keyed compact record. Every class ignores null members when serialized, so
 * nullable properties drop out when unset, while non-nullable numbers and booleans are always
 * written. Pages and components both reuse the finding and validator-error entry types.
 */
using System.Collections.Generic;
using Ixrovik.Validation;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions;

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public sealed class ValidatedPageGroup
{
    /// <summary>
    /// Starts as null despite its non-null type, and a null member is ignored, so an id never
    /// assigned is simply missing from the JSON.
    /// </summary>
    [JsonProperty("id")] public string Id { get; set; } = null!;
    [JsonProperty("name")] public string? Name { get; set; }
    [JsonProperty("path")] public string? Path { get; set; }
    [JsonProperty("language")] public string? Language { get; set; }
    /// <summary>
    /// Nullable here, so a page without a version omits the key, unlike the component entry's
    /// version.
    /// </summary>
    [JsonProperty("version")] public int? Version { get; set; }
    [JsonProperty("templateName")] public string? TemplateName { get; set; }
    [JsonProperty("status")] public string? Status { get; set; }
    [JsonProperty("coverage")] public string? Coverage { get; set; }

    // Counters always present (zero on success / clean page) so AIs don't have to special-case
    // missing keys.
    [JsonProperty("componentsFound")] public int ComponentsFound { get; set; }
    [JsonProperty("componentsValidated")] public int ComponentsValidated { get; set; }
    [JsonProperty("componentsShared")] public int ComponentsShared { get; set; }
    [JsonProperty("componentsSkippedNoVersion")] public int ComponentsSkippedNoVersion { get; set; }
    [JsonProperty("componentsAccessDenied")] public int ComponentsAccessDenied { get; set; }

    [JsonProperty("componentsError")] public string? ComponentsError { get; set; }

    [JsonProperty("sharedFindings")] public int SharedFindings { get; set; }
    [JsonProperty("sharedValidatorErrors")] public int SharedValidatorErrors { get; set; }

    /// <summary>Page-level error.</summary>
    [JsonProperty("error")] public string? Error { get; set; }

    [JsonProperty("validatorErrors")] public List<ValidatorErrorEntry>? ValidatorErrors { get; set; }
    /// <summary>
    /// Set on its own rather than computed from ValidatorErrors, so it can differ from that list's
    /// length; ToCompact reads this count, not the list.
    /// </summary>
    [JsonProperty("validatorErrorCount")] public int ValidatorErrorCount { get; set; }

    [JsonProperty("findings")] public List<ValidatedFinding>? Findings { get; set; }
    /// <summary>
    /// Likewise independent of Findings; ToCompact copies this number into the compact f key.
    /// </summary>
    [JsonProperty("findingCount")] public int FindingCount { get; set; }

    [JsonProperty("components")] public List<ValidatedComponentEntry>? Components { get; set; }

    /// <summary>Present only on summary-shaped pages when verbose per-finding detail was stripped. Use <c>componentId</c> with <c>validate_potential_issue</c> to drill into a single component's findings.</summary>
    [JsonProperty("findingsOmitted")] public bool? FindingsOmitted { get; set; }

    /// <summary>Drill-down hint paired with <see cref="FindingsOmitted"/>: total findings dropped.</summary>
    [JsonProperty("omittedFindings")] public int? OmittedFindings { get; set; }

    /// <summary>Count of omitted items with findings. Not serialized.</summary>
    [JsonIgnore] public int OmittedItemsWithFindingsCount { get; set; }

    /// <summary>
    /// Compact one-line-per-page record. Component-level
    /// drill-down still requires <c>validate_potential_issue</c> with the component ID;
    /// findings tied to fields are accessible via <c>validate_potential_issue</c> on the
    /// owning component too.
    /// </summary>
    public CompactPageRecord ToCompact() => new()
    {
        I = Id,
        V = Version,
        S = Status,
        C = Coverage,
        F = FindingCount == 0 ? (int?)null : FindingCount,
        Cf = ComponentsFound == 0 ? (int?)null : ComponentsFound,
        Cv = ComponentsValidated == 0 ? (int?)null : ComponentsValidated,
        Sf = SharedFindings == 0 ? (int?)null : SharedFindings,
        Se = SharedValidatorErrors == 0 ? (int?)null : SharedValidatorErrors,
        E = ValidatorErrorCount == 0 ? (int?)null : ValidatorErrorCount,
        O = FindingsOmitted == true ? true : (bool?)null,
    };
}

/// <summary>
/// Compact pages — one record per page with short keys for every field.
/// Nullable + JsonObject(ItemNullValueHandling.Ignore) keeps zero counts out of the wire.
/// </summary>
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public sealed class CompactPageRecord
{
    /// <summary>
    /// ToCompact copies Id, Version, Status and Coverage as they are, so any that is null leaves
    /// its key out of the compact record.
    /// </summary>
    [JsonProperty("i")] public string? I { get; set; }
    [JsonProperty("v")] public int? V { get; set; }
    [JsonProperty("s")] public string? S { get; set; }
    [JsonProperty("c")] public string? C { get; set; }
    /// <summary>
    /// ToCompact turns each zero count into null so its key disappears: a page with 3 findings, 5
    /// components found and 0 shared findings writes f=3 and cf=5 but no sf.
    /// </summary>
    [JsonProperty("f")] public int? F { get; set; }
    [JsonProperty("cf")] public int? Cf { get; set; }
    [JsonProperty("cv")] public int? Cv { get; set; }
    [JsonProperty("sf")] public int? Sf { get; set; }
    [JsonProperty("se")] public int? Se { get; set; }
    [JsonProperty("e")] public int? E { get; set; }
    /// <summary>
    /// Set to true only when FindingsOmitted is true; false and null both become null, so the key
    /// appears only as true.
    /// </summary>
    [JsonProperty("o")] public bool? O { get; set; }
}

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public sealed class ValidatedComponentEntry
{
    [JsonProperty("id")] public string Id { get; set; } = null!;
    [JsonProperty("componentId")] public string? ComponentId { get; set; }
    [JsonProperty("componentType")] public string? ComponentType { get; set; }
    [JsonProperty("placeholder")] public string? Placeholder { get; set; }
    /// <summary>
    /// A plain bool, so false is still written for every component.
    /// </summary>
    [JsonProperty("isShared")] public bool IsShared { get; set; }
    [JsonProperty("ownerId")] public string? OwnerId { get; set; }
    [JsonProperty("alsoOnPages")] public List<string>? AlsoOnPages { get; set; }
    [JsonProperty("language")] public string? Language { get; set; }
    /// <summary>
    /// A non-nullable int, so a component whose version was never set serializes as 0 instead of
    /// dropping the key.
    /// </summary>
    [JsonProperty("version")] public int Version { get; set; }
    [JsonProperty("findings")] public List<ValidatedFinding>? Findings { get; set; }
    [JsonProperty("validatorErrors")] public List<ValidatorErrorEntry>? ValidatorErrors { get; set; }
    /// <summary>
    /// Nullable, so it reaches the JSON only when a count was assigned.
    /// </summary>
    [JsonProperty("omittedFindings")] public int? OmittedFindings { get; set; }
}

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public sealed class ValidatedFinding
{
    [JsonProperty("fieldId")] public string? FieldId { get; set; }
    [JsonProperty("fieldName")] public string? FieldName { get; set; }
    /// <summary>
    /// Starts as null despite its non-null type; callers need to set it, or the key is left out.
    /// </summary>
    [JsonProperty("validator")] public string Validator { get; set; } = null!;
    [JsonProperty("level")] public string? Level { get; set; }
    [JsonProperty("severity")] public string? Severity { get; set; }
    [JsonProperty("message")] public string? Message { get; set; }

    /// <summary>
    /// Ignored by the serializer, so the typed level stays in memory only; nothing here keeps it in
    /// step with the string Level above.
    /// </summary>
    [JsonIgnore] public ValidationLevel LevelValue { get; set; }
}

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public sealed class ValidatorErrorEntry
{
    /// <summary>
    /// Kind and Message below both start as null despite their non-null types, so either is left
    /// out of the JSON unless assigned.
    /// </summary>
    [JsonProperty("kind")] public string Kind { get; set; } = null!;
    [JsonProperty("validator")] public string? Validator { get; set; }
    [JsonProperty("validatorType")] public string? ValidatorType { get; set; }
    [JsonProperty("fieldId")] public string? FieldId { get; set; }
    [JsonProperty("message")] public string Message { get; set; } = null!;
}

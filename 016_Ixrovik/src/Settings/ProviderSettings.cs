using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Settings;

/// <summary>
/// One field of a translation provider's settings form, in wire format. Camel-cased names are deliberate: the
/// typed translation-settings backoffice section consumes this JSON verbatim, so the names must not drift.
/// <see cref="IsSet"/> tells a secret field (where <see cref="Value"/> is sent empty) apart from one that has a
/// value — true when the form should show "a value is stored" rather than nothing.
/// </summary>
[PreserveNames]
public sealed class TranslationProviderFieldDto
{
    /// <summary>
    /// Every field-shape property reads through Field, so only Value, Options and IsSet can differ
    /// between two DTOs that share one field.
    /// </summary>
    [JsonProperty("name")]
    public string? Name => Field.Name;

    [JsonProperty("label")]
    public string? Label => Field.Label;

    [JsonProperty("type")]
    public string? Type => Field.TypeName;

    [JsonProperty("required")]
    public bool Required => Field.Required;

    [JsonProperty("help")]
    public string? Help => Field.Help;

    [JsonProperty("defaultValue")]
    public string? DefaultValue => Field.DefaultValue;

    [JsonProperty("value")]
    public string? Value { get; set; }

    [JsonProperty("options")]
    public List<TranslationProviderFieldOption> Options { get; set; } = [];

    /// <summary>True when the field is a set secret — drives the form's "a value is stored" affordance.</summary>
    [JsonProperty("isSet")]
    public bool? IsSet { get; set; }

    /// <summary>
    /// Ignored on the wire; the getters above flatten it instead. It defaults to DisplayName so the
    /// getters never read a null Field.
    /// </summary>
    [JsonIgnore]
    public TranslationProviderField Field { get; set; } = TranslationProviderField.DisplayName;
}

/// <summary>Response body for <c>settings/agent/translation</c>.</summary>
[PreserveNames]
public sealed class TranslationSettingsValuesDto
{
    /// <summary>
    /// Concrete values, unlike the nullable save shape, because this body reports the settings as
    /// they currently stand.
    /// </summary>
    [JsonProperty("maxConcurrentTranslationJobs")]
    public int MaxConcurrentTranslationJobs { get; set; }

    [JsonProperty("maxConcurrentJobsPerBatch")]
    public int MaxConcurrentJobsPerBatch { get; set; }

    [JsonProperty("skipSharedFields")]
    public bool SkipSharedFields { get; set; }

    [JsonProperty("displayCosts")]
    public bool DisplayCosts { get; set; }

    /// <summary>
    /// Each entry carries Known, so a key whose content type no longer exists is still returned
    /// rather than dropped.
    /// </summary>
    [JsonProperty("excludedContentTypes")]
    public List<TranslationContentTypeDto> ExcludedContentTypes { get; set; } = [];
}

/// <summary>One excluded content type, in wire format. Unknown entries (content type removed) carry Known=false.</summary>
[PreserveNames]
public sealed class TranslationContentTypeDto
{
    [JsonProperty("key")]
    public string Key { get; set; } = string.Empty;

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("known")]
    public bool Known { get; set; }

    [JsonProperty("store")]
    public string? Store { get; set; }
}

/// <summary>A translation language, in wire format — for a provider's language pickers.</summary>
[PreserveNames]
public sealed class TranslationLanguageDto
{
    [JsonProperty("code")]
    public string Code { get; set; } = string.Empty;

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;
}

/// <summary>Request body for <c>settings/agent/translation/provider</c> — a provider's friendly field values.</summary>
[PreserveNames]
public sealed class TranslationProviderSaveRequest
{
    [JsonProperty("serviceName")]
    public string? ServiceName { get; set; }

    [JsonProperty("values")]
    public Dictionary<string, string>? Values { get; set; }
}

/// <summary>
/// The wire-format request for <c>PUT ixrovik/settings/agent/translation</c>. Only the settings named under
/// <c>set</c> are written; only those named under <c>reset</c> are deleted.
/// </summary>
[PreserveNames]
public sealed class TranslationSettingsSaveRequest
{
    /// <summary>
    /// A null Set with a null Reset names nothing to change.
    /// </summary>
    [JsonProperty("set")]
    public TranslationSettingsSetDto? Set { get; set; }

    /// <summary>
    /// Entries are setting names to delete, not values.
    /// </summary>
    [JsonProperty("reset")]
    public List<string>? Reset { get; set; }
}

/// <summary>
/// The settable translation settings, all nullable so a request names only what it changes.
/// <c>excludedContentTypes</c> carries the full desired set — add/remove is the form's own bookkeeping, not a
/// merge a client has to guess at.
/// </summary>
[PreserveNames]
public sealed class TranslationSettingsSetDto
{
    /// <summary>
    /// Null means "leave unchanged"; it never means "reset". A reset must be named under Reset.
    /// </summary>
    [JsonProperty("maxConcurrentTranslationJobs")]
    public int? MaxConcurrentTranslationJobs { get; set; }

    [JsonProperty("maxConcurrentJobsPerBatch")]
    public int? MaxConcurrentJobsPerBatch { get; set; }

    [JsonProperty("skipSharedFields")]
    public bool? SkipSharedFields { get; set; }

    [JsonProperty("displayCosts")]
    public bool? DisplayCosts { get; set; }

    /// <summary>Content type keys — "mediafolder", a document type alias, or a media type alias.</summary>
    [JsonProperty("excludedContentTypes")]
    public List<string>? ExcludedContentTypes { get; set; }
}

/// <summary>A controlled refusal of a settings write — bad input, a conflict, an unknown definition.</summary>
public sealed class TranslationSettingsRefusedException : InvalidOperationException
{
    /// <summary>
    /// Code is the contract and message is only display text, so the two are kept separate.
    /// </summary>
    public TranslationSettingsRefusedException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// A stable machine-readable code the agent branches on — e.g. "conflict", "unknown-definition",
    /// "unknown-setting", "unknown-content-type", "unknown-provider", "unknown-provider-field", "missing-field",
    /// "invalid-value", "missing-request", "json", "unknown-member", "revision-required". A client must branch on
    /// this, never on message text, which is free for Umbraco's own translations.
    /// </summary>
    public string Code { get; }
}

/*
 * Plain data shapes for an item as shown in an editor. An item carries its identity, path, version
 * numbers, icons, security flags, state and an optional list of fields. Each field carries its raw
 * and JSON value, type details, lookup options, link rules and the chain of item references it
 * falls back through. The types hold no logic and every property is a settable auto-property.
 * String properties that are not nullable start as empty strings, so they never serialize as null
 * unless something assigns null to them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Ixrovik.Content.Contracts;
using Newtonsoft.Json;

namespace Ixrovik.Content.Editor
{
    public sealed class EditorItemModel
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string TemplateId { get; set; } = "";
        public string? TemplateName { get; set; }
        public string Language { get; set; } = "";
        public int Version { get; set; }
        public int Versions { get; set; }
        /// <summary>
        /// With both attribute sets, a null value is left out of the output whether Newtonsoft.Json
        /// or System.Text.Json writes the model, while true and false are both written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? PathIsAddress { get; set; }
        public string Path { get; set; } = "";
        public string IdPath { get; set; } = "";
        public string Database { get; set; } = "";
        public string ParentId { get; set; } = "";
        public string? Revision { get; set; }
        public string? ReadOnlyReason { get; set; }
        public string? UncheckedReason { get; set; }
        public string? UncheckedReasonCode { get; set; }
        public string Icon { get; set; } = "";
        public string LargeIcon { get; set; } = "";
        public string? MainItemId { get; set; }
        public bool HasLayout { get; set; }
        public bool HasChildren { get; set; }
        public bool IsImageMedia { get; set; }
        public string? Thumbnail { get; set; }
        public EditorItemSecurityModel? Security { get; set; }
        /// <summary>
        /// State starts as a fresh instance, so reading a flag on State works on a new model
        /// without a null check, while Security and Fields stay null until assigned.
        /// </summary>
        public EditorItemStateModel State { get; set; } = new();
        /// <summary>
        /// Fields may be null, unlike CustomProperties, which starts as an empty array, so readers
        /// must handle the two defaults differently.
        /// </summary>
        public IReadOnlyList<EditorFieldModel>? Fields { get; set; }
        public IReadOnlyList<EditorItemPropertyModel> CustomProperties { get; set; } = Array.Empty<EditorItemPropertyModel>();
        /// <summary>
        /// Both serializers skip EditingView, so it lives only on the in-memory model and is lost
        /// on any round trip through JSON.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public EditingView? EditingView { get; set; }
    }

    public sealed class EditorItemSecurityModel
    {
        public bool CanDelete { get; set; }
        public bool DeleteNeedsNoView { get; set; }
        public bool CanCreate { get; set; }
        public bool CanRename { get; set; }
        public bool CanWrite { get; set; }
    }

    public sealed class EditorItemStateModel
    {
        public string? LockedBy { get; set; }
        public bool CanLock { get; set; }
        public bool HasLock { get; set; }
        public bool CanWriteLanguage { get; set; }
        public bool CanWriteItem { get; set; }
        public bool CanWriteWorkflow { get; set; }
        /// <summary>
        /// CanWrite sits beside the three narrower write flags but is not derived from them here;
        /// whoever fills the model sets each one independently.
        /// </summary>
        public bool CanWrite { get; set; }
        public bool HasWorkflow { get; set; }
        public string? WorkflowState { get; set; }
        public bool IsFinalState { get; set; }
        public string? ReadOnlyReason { get; set; }
        public string? ReadOnlyReasonCode { get; set; }
    }

    public sealed class EditorFieldModel
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Item starts as a reference with blank Id and Language and version 0 until filled in.
        /// </summary>
        public EditorFieldItemReferenceModel Item { get; set; } = new();
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string ShortDescription { get; set; } = "";
        public string TypeKey { get; set; } = "";
        public string NativeType { get; set; } = "";
        public string Section { get; set; } = "";
        public ContentFieldKind Kind { get; set; }
        public int SortOrder { get; set; }
        public int SectionSortOrder { get; set; }
        public bool IsFallback { get; set; }
        public bool HasValue { get; set; }
        public bool IsShared { get; set; }
        public bool IsStandardValue { get; set; }
        public bool IsCanonical { get; set; }
        public bool CanWrite { get; set; }
        public string? ReadOnlyReason { get; set; }
        public string? FormatInstructions { get; set; }
        public IReadOnlyList<EditorFieldOptionModel>? LookupOptions { get; set; }
        public bool LookupOptionsTruncated { get; set; }
        public IReadOnlyList<string>? AllowedValues { get; set; }
        public bool AllowsEmpty { get; set; }
        public ContentLinkTargets LinkTargets { get; set; }
        public ContentLinkParts LinkParts { get; set; }
        /// <summary>
        /// CustomPropertiesJson stays null when unset, while ValueJson below starts as a
        /// zero-length array; both serializers write byte arrays as base64 strings by default.
        /// </summary>
        public byte[]? CustomPropertiesJson { get; set; }
        /// <summary>
        /// FallbackChain starts empty rather than null, so it can be enumerated without a check.
        /// </summary>
        public IReadOnlyList<EditorFieldFallbackLinkModel> FallbackChain { get; set; } = Array.Empty<EditorFieldFallbackLinkModel>();
        public string RawValue { get; set; } = "";
        public byte[] ValueJson { get; set; } = Array.Empty<byte>();
    }

    public sealed class EditorFieldItemReferenceModel
    {
        public string Id { get; set; } = "";
        public string Language { get; set; } = "";
        public string? Database { get; set; }
        public int Version { get; set; }
    }

    public sealed class EditorFieldOptionModel
    {
        public string Value { get; set; } = "";
        public string Label { get; set; } = "";
    }

    public sealed class EditorFieldFallbackLinkModel
    {
        public string FieldId { get; set; } = "";
        public EditorFieldItemReferenceModel Item { get; set; } = new();
    }

    public sealed class EditorItemPropertyModel
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public string Value { get; set; } = "";
        public string? LinkUrl { get; set; }
        public string? LinkLabel { get; set; }
    }
}

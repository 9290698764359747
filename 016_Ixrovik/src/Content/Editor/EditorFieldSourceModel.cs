/*
 * Carries one field of an item as the editor sees it: its identity, kind, naming, ordering, value
 * and write flags, fallback chain and owning item. Every property is settable, with no checks.
 * Properties marked JsonIgnore for both Newtonsoft.Json and System.Text.Json are neither written
 * nor read by either serializer. The canonical value, allowed values, link settings and reference
 * targets therefore never cross a JSON exchange.
 */
using System.Collections.Generic;
using System;
using Ixrovik.Content.Contracts;
using Ixrovik.Utils;

namespace Ixrovik.Content.Editor
{
    public sealed class EditorFieldSourceModel
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Initialized to null! so the type reads as non-null while the default is actually null;
        /// it must be assigned before use.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public EditorFieldReference Reference { get; set; } = null!;

        public ContentFieldKind Kind { get; set; }

        public string Name { get; set; } = "";

        public string DisplayName { get; set; } = "";

        public string ShortDescription { get; set; } = "";

        public string TypeKey { get; set; } = "";

        public string NativeType { get; set; } = "";

        public string Source { get; set; } = "";

        public int SortOrder { get; set; }

        public int SectionSortOrder { get; set; }

        public bool IsFallback { get; set; }

        public bool HasValue { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string? CanonicalValue { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyList<string> AllowedValues { get; set; } = null!;

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool AllowsEmpty { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public ContentLinkTargets LinkTargets { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public ContentLinkParts LinkParts { get; set; }

        /// <summary>
        /// Entries may themselves be null, and like AllowedValues the list itself starts as null
        /// until it is set.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyList<Guid?> ReferenceTargets { get; set; } = null!;

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Guid? MediaTarget { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Guid? ReferenceTarget { get; set; }

        public bool IsShared { get; set; }

        public bool IsUnversioned { get; set; }

        public bool IsStandardValue { get; set; }

        public bool CanWrite { get; set; }

        public string Section { get; set; } = "";

        /// <summary>
        /// Unlike the ignored lists, this and Item default to empty values, so a new model
        /// serializes with no nulls here.
        /// </summary>
        public IReadOnlyList<EditorFieldFallbackLinkModel> FallbackChain { get; set; }
            = Array.Empty<EditorFieldFallbackLinkModel>();

        public string RawValue { get; set; } = "";

        public EditorFieldItemReferenceModel Item { get; set; } = new();
    }
}

/*
 * Describes translation providers and the form fields a UI renders to configure them, as immutable
 * objects checked when they are built. A definition holds a service name, a settings type id and a
 * read-only list of fields. Each field carries the name, label, control type, required flag, help,
 * default and options that are written to JSON. Construction rejects blank names and labels,
 * undefined control types, choice fields without options and secrets with defaults. Null
 * collections become empty lists, and null entries are dropped.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Settings
{
    /// <summary>
    /// A translation provider, declared so the UI can present it.
    ///
    /// `ServiceName` names the service. `SettingsTypeId` identifies the type
    /// holding that implementation's settings.
    ///
    /// `Fields` is the description an editor is rendered from; null entries
    /// are dropped.
    /// </summary>
    public sealed class TranslationProviderDefinition
    {
        public TranslationProviderDefinition(string serviceName, Guid settingsTypeId, IEnumerable<TranslationProviderField> fields)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
                throw new ArgumentException("A translation service has a name.", nameof(serviceName));

            this.ServiceName = serviceName;
            this.SettingsTypeId = settingsTypeId;
            // Copying into a new list means later changes to the caller's sequence don't reach
            // Fields. A null sequence gives an empty list, so Fields is never null.
            this.Fields = (fields ?? Enumerable.Empty<TranslationProviderField>())
                          .Where(field => field != null)
                          .ToList()
                          .AsReadOnly();
        }

        public string ServiceName { get; }
        public Guid SettingsTypeId { get; }
        public IReadOnlyList<TranslationProviderField> Fields { get; }
    }

    /// <summary>
    /// One thing a person fills in to configure a translation provider.
    /// </summary>
    [PreserveNames]
    public sealed class TranslationProviderField
    {
        /// <summary>
        /// The two fields every provider has.
        /// </summary>
        public static readonly TranslationProviderField DisplayName = new TranslationProviderField(
            "Display Name", "Display name", TranslationProviderFieldType.Text, required: false,
            help: "The name people see when they pick a translation provider. Empty shows the service name.");

        public static readonly TranslationProviderField SupportedLanguages = new TranslationProviderField(
            "Supported Languages", "Supported languages", TranslationProviderFieldType.Languages, required: false,
            help: "The languages this provider translates into.");

        public TranslationProviderField(string name, string label, TranslationProviderFieldType type, bool required = false, string? help = null, string? defaultValue = null, IEnumerable<TranslationProviderFieldOption>? options = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A field has a name.", nameof(name));
            if (string.IsNullOrWhiteSpace(label))
                throw new ArgumentException("A field has a label.", nameof(label));
            // IsDefined catches integers cast to the enum that match no declared member, such as
            // (TranslationProviderFieldType)99.
            if (!Enum.IsDefined(typeof(TranslationProviderFieldType), type))
                throw new ArgumentOutOfRangeException(nameof(type));

            // Name and label are trimmed, but Help and DefaultValue keep their whitespace.
            this.Name = name.Trim();
            this.Label = label.Trim();
            this.Type = type;
            this.Required = required;
            // Help and DefaultValue are normalized differently. Whitespace-only help becomes null,
            // but only an empty default becomes null, so a default of " " is kept.
            this.Help = string.IsNullOrWhiteSpace(help) ? null : help;
            this.DefaultValue = string.IsNullOrEmpty(defaultValue) ? null : defaultValue;
            this.Options = (options ?? Enumerable.Empty<TranslationProviderFieldOption>())
                           .Where(option => option != null)
                           .ToList()
                           .AsReadOnly();

            // Both checks run after normalization. A choice field whose options are all null is
            // rejected as empty, and a secret with an empty default passes because that default is
            // already null.
            if (type == TranslationProviderFieldType.Choice && Options.Count == 0)
                throw new ArgumentException("A choice field lists its options.", nameof(options));
            if (type == TranslationProviderFieldType.Secret && DefaultValue != null)
                throw new ArgumentException("A secret has no default value.", nameof(defaultValue));
        }

        [JsonProperty("name")]
        public string Name { get; }
        [JsonProperty("label")]
        public string Label { get; }

        /// <summary>
        /// The control a field is drawn with. Serialized through `TypeName`,
        /// which gives the control's name in camel case.
        /// </summary>
        [JsonIgnore]
        public TranslationProviderFieldType Type { get; }

        [JsonProperty("type")]
        public string TypeName
        {
            get
            {
                // Only the first character is lowered, so Text becomes "text" and Languages
                // becomes "languages". The rest of the member name is kept as written.
                char first = char.ToLowerInvariant(this.Type.ToString()[0]);
                return first + this.Type.ToString().Substring(1);
            }
        }
        [JsonProperty("required")]
        public bool Required { get; }
        [JsonProperty("help")]
        public string? Help { get; }
        [JsonProperty("defaultValue")]
        public string? DefaultValue { get; }
        [JsonProperty("options")]
        public IReadOnlyList<TranslationProviderFieldOption> Options { get; }
    }

    /// <summary>
    /// One entry in a choice field's Options, written to JSON as value and label.
    /// </summary>
    [PreserveNames]
    public sealed class TranslationProviderFieldOption
    {
        public TranslationProviderFieldOption(string value, string? label = null)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("An option has a value.", nameof(value));

            this.Value = value;
            // A blank label falls back to the value, so new TranslationProviderFieldOption("en")
            // has the label "en". A non-blank label is kept untrimmed.
            this.Label = string.IsNullOrWhiteSpace(label) ? value : label;
        }

        [JsonProperty("value")]
        public string Value { get; }
        [JsonProperty("label")]
        public string Label { get; }
    }
}

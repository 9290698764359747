using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ixrovik.Settings
{
    /// <summary>
    ///     Administers the translation settings of Ixrovik: which providers are configured and with which of
    ///     their settings, which languages and which AI model they use, how many translation jobs run at once
    ///     and which content types are not translated. Every configured value has a default that is calculated
    ///     from the mounted content itself (<see cref="SettingsDefaultsProvider" />). A page only describes what
    ///     the one who asks wants to change and everything that is left out is what that default calculates,
    ///     which is what the serializable answer also says.
    ///     <para>
    ///         Every provider is described by its definition (<see cref="TranslationProviderDefinition" />), so
    ///         every setting that a service brings along, together with the catalogue of its values and
    ///         references to an AI model, becomes configurable here without a change of the page.
    ///     </para>
    ///     <para>
    ///         A setting is handled by its name, which is what the page sends: one describes what the one who
    ///         asks wants to change, everything that is left out stays how it is, and a setting that is reset
    ///         is put back to the default that is calculated from the state. The settings are number of jobs at
    ///         once, number of jobs at once per batch, whether the shared fields of an item are left untouched,
    ///         whether costs are shown for jobs and which content types are not translated; the languages are
    ///         the ones of the mounted content.
    ///     </para>
    /// </summary>
    public sealed class TranslationSettingsAdministration
    {
        /// <summary>
        ///     The names a setting is handled under: the page names what it changes and nothing else, and a name
        ///     that is not one of these is not a setting, so that no mistake of the page reaches the
        ///     configuration.
        /// </summary>
        public static class SettingNames
        {
            public const string MaxConcurrentTranslationJobs = "maxConcurrentTranslationJobs";
            public const string MaxConcurrentJobsPerBatch = "maxConcurrentJobsPerBatch";
            public const string SkipSharedFields = "skipSharedFields";
            public const string DisplayCosts = "displayCosts";
            public const string ExcludedContentTypes = "excludedContentTypes";

            /// <summary>
            ///     All setting names, in the order in which a page shows them.
            /// </summary>
            internal static readonly IReadOnlyList<string> All = new[]
            {
                SettingNames.MaxConcurrentTranslationJobs, SettingNames.MaxConcurrentJobsPerBatch,
                SettingNames.SkipSharedFields, SettingNames.DisplayCosts, SettingNames.ExcludedContentTypes,
            };
        }

        /// <summary>
        ///     The biggest number of translation jobs that may run at once that is taken over.
        /// </summary>
        public const int MaxConcurrentJobsLimit = 100;

        /// <summary>
        ///     The biggest piece of text that a text field of the providers may carry.
        /// </summary>
        public const int MaxTextLength = 50_000;

        private readonly ITranslationConfigStore _settings;
        private readonly ITranslationProviderStore _providers;
        private readonly SettingsDefaultsProvider _defaults;
        private readonly IReadOnlyList<TranslationProviderDefinition> _definitions;
        private readonly IContentStores _stores;
        private readonly IAiModelStore _models;

        /// <param name="settings">The stack of the settings of the translation that are changed.</param>
        /// <param name="providers">The configured translation providers.</param>
        /// <param name="defaults">
        ///     Calculates every value that a page comes in without.
        /// </param>
        /// <param name="definitions">
        ///     Every translation service with its settings, in the order in which a page shows them.
        /// </param>
        /// <param name="stores">Resolves a mounted store, for the languages and for the content types in it.</param>
        /// <param name="models">
        ///     The AI models that are configured, which an AI model setting of a provider may use.
        /// </param>
        public TranslationSettingsAdministration(ITranslationConfigStore settings,
            ITranslationProviderStore providers, SettingsDefaultsProvider defaults,
            IEnumerable<TranslationProviderDefinition> definitions, IContentStores stores,
            IAiModelStore models)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _providers = providers ?? throw new ArgumentNullException(nameof(providers));
            _defaults = defaults ?? throw new ArgumentNullException(nameof(defaults));
            // Definitions that share a service name, whatever the case, collapse to the first one,
            // so a service is shown and looked up once.
            _definitions = (definitions ?? throw new ArgumentNullException(nameof(definitions)))
                .Where(definition => definition != null)
                .GroupBy(definition => definition.ServiceName, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            // Stores and models may be null; Stores, Backend and ModelChoices then act as if there
            // were none.
            _stores = stores;
            _models = models;
        }

        /// <summary>
        ///     Reads the translation settings, every configured and every unconfigured provider and the AI
        ///     models that a provider may point at - as they are set and as only the default calculation plans.
        /// </summary>
        public TranslationSettingsAnswer Read()
        {
            IReadOnlyDictionary<string, string> languages = LanguageChoices();
            IReadOnlyDictionary<Guid, string> models = ModelChoices();
            IReadOnlyList<TranslationProviderConfig> configured = _providers.GetAll();

            TranslationSettingsAnswer answer = new TranslationSettingsAnswer();

            answer.Languages = languages
                .Select(language => new TranslationLanguageDto { Code = language.Key, Name = language.Value })
                .ToList();

            foreach (TranslationProviderDefinition definition in _definitions)
            {
                TranslationProviderConfig config = configured.FirstOrDefault(provider =>
                    string.Equals(provider.Key, definition.ServiceName, StringComparison.OrdinalIgnoreCase));

                answer.Providers.Add(new TranslationProviderDto
                {
                    ServiceName = definition.ServiceName,
                    DisplayName = config?.DisplayName ?? definition.ServiceName,
                    Configured = config != null,
                    Fields = FieldsOf(definition)
                        .Select(field => FieldDto(field, config, languages, models))
                        .ToList(),
                });
            }

            TranslationConfig defaults = _defaults.GetTranslationDefaults();
            TranslationConfigPatch overrides = _settings.GetOverrides();
            // Overrides are laid over the calculated defaults, so a setting without an override
            // shows the default; the same defaults are answered separately so the page can show
            // both.
            TranslationConfig settings = TranslationConfigMerge.Apply(defaults, overrides);
            answer.Settings = ValuesDto(settings);
            answer.Defaults = ValuesDto(defaults);
            // Only settings whose override is specified count as customized, including ones reset
            // to null.
            answer.Customized = Customized(overrides);
            return answer;
        }

        /// <summary>
        ///     Saves the fields of a provider: which field is changed by a name and which is left out is what
        ///     the page does, and a configured provider and a field that is left out keep what is saved. A
        ///     reference field belongs to an AI model of Ixrovik, <see
        ///         cref="TranslationProviderFieldType.Languages" />
        ///     to languages of the mounted content and a
        ///     <see
        ///         cref="TranslationProviderFieldType.Choice" />
        ///     to one of its fixed values. An empty value means there is none.
        /// </summary>
        /// <param name="request">The request of the page, which carries the service and the saved fields.</param>
        /// <returns>The identifier of the saved provider.</returns>
        public Guid SaveProvider(TranslationProviderSaveRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            TranslationProviderDefinition definition = Definition(request.ServiceName);
            Dictionary<string, TranslationProviderField> fields = FieldsOf(definition)
                .ToDictionary(field => field.Name, StringComparer.OrdinalIgnoreCase);
            IEnumerable<KeyValuePair<string, string>> requested = request.Values ?? new Dictionary<string, string>();

            // Every requested value is checked and normalized before the configuration is touched,
            // so one refused field leaves the saved provider as it is.
            List<KeyValuePair<TranslationProviderField, string>> normalized =
                new List<KeyValuePair<TranslationProviderField, string>>();
            foreach (KeyValuePair<string, string> requestedValue in requested)
            {
                // A null key is checked first because the dictionary lookup would throw on it
                // instead of refusing.
                if (requestedValue.Key == null || !fields.TryGetValue(requestedValue.Key, out TranslationProviderField field))
                {
                    throw Refuse("provider-field-unknown",
                        $"\"{definition.ServiceName}\" has no setting \"{requestedValue.Key}\".");
                }

                normalized.Add(new KeyValuePair<TranslationProviderField, string>(field, Normalize(field, requestedValue.Value)));
            }

            TranslationProviderConfig current = _providers.Get(definition.ServiceName);
            // A configured provider is cloned so that a refused or failed save does not change the
            // instance the store handed out; a new one starts empty with the key and template of
            // its definition.
            TranslationProviderConfig config = current?.Clone() ?? new TranslationProviderConfig
            {
                Key = definition.ServiceName,
                TemplateId = definition.SettingsTypeId,
            };
            foreach (KeyValuePair<TranslationProviderField, string> entry in normalized)
            {
                // A null normalized value removes the field, so an empty value clears a saved
                // setting instead of storing an empty string.
                if (entry.Value == null)
                {
                    config.Fields.Remove(entry.Key.Name);
                }
                else
                {
                    config.Fields[entry.Key.Name] = entry.Value;
                }
            }

            if (current == null)
            {
                // A new provider always gets a display name: the one sent, or else the service
                // name.
                config.Fields["Display Name"] = config.Fields.TryGetValue("Display Name", out string displayName)
                    ? displayName
                    : definition.ServiceName;
                // A new provider's identifier comes from the store on creation; an existing one
                // keeps its own.
                return _providers.Create(config).Value;
            }

            _providers.Update(config);
            return config.Id.Value;
        }

        /// <summary>
        ///     Removes the configuration of a provider.
        /// </summary>
        public void DeleteProvider(string serviceName)
        {
            TranslationProviderDefinition definition = Definition(serviceName);
            // Deleting an unconfigured provider is refused rather than ignored.
            TranslationProviderConfig config = _providers.Get(definition.ServiceName)
                ?? throw Refuse("provider-not-configured", $"\"{definition.ServiceName}\" has no settings to delete.");
            _providers.Delete(config.Id);
        }

        /// <summary>
        ///     Saves the settings. Every setting is changed by its name: the ones a request reports are saved,
        ///     the ones it leaves out keep their current value, and the ones it resets are put back to the
        ///     default. The content types that are not translated are only taken over as the keys of content
        ///     types of mounted content, or as the ones that are taken over already.
        /// </summary>
        /// <param name="request">
        ///     The request of the page. It carries the settings as a set: the ones a page reports in it are
        ///     changed and every other setting keeps the saved value.
        /// </param>
        public void SaveSettings(TranslationSettingsSaveRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            TranslationSettingsSetDto set = request.Set ?? new TranslationSettingsSetDto();
            HashSet<string> reset = new HashSet<string>(StringComparer.Ordinal);
            // Unknown names are refused before anything is patched, so one bad name leaves every
            // setting untouched; duplicates collapse in the set.
            foreach (string name in request.Reset ?? new List<string>())
            {
                if (!SettingNames.All.Contains(name))
                {
                    throw Refuse("setting-unknown", $"There is no translation setting \"{name}\".");
                }

                reset.Add(name);
            }

            TranslationConfigPatch patch = new TranslationConfigPatch();
            if (set.MaxConcurrentTranslationJobs.HasValue)
            {
                int value = set.MaxConcurrentTranslationJobs.Value;
                // Zero is refused here; a stored value of zero or less is shown as 4 by ValuesDto.
                if (value < 1 || value > MaxConcurrentJobsLimit)
                {
                    throw Refuse("setting-number-invalid",
                        $"Jobs at once is a number from 1 to {MaxConcurrentJobsLimit}.");
                }

                patch.MaxConcurrentTranslationJobs = PatchValue<int?>.Of(value);
            }

            if (set.MaxConcurrentJobsPerBatch.HasValue)
            {
                int value = set.MaxConcurrentJobsPerBatch.Value;
                // Unlike jobs at once, zero is allowed here and means no limit per batch.
                if (value < 0 || value > MaxConcurrentJobsLimit)
                {
                    throw Refuse("setting-number-invalid",
                        $"Jobs at once per batch is a number from 0 (no limit) to {MaxConcurrentJobsLimit}.");
                }

                patch.MaxConcurrentJobsPerBatch = PatchValue<int?>.Of(value);
            }

            if (set.SkipSharedFields.HasValue)
            {
                bool value = set.SkipSharedFields.Value;
                patch.SkipSharedFieldsDuringTranslation = PatchValue<bool?>.Of(value);
            }

            if (set.DisplayCosts.HasValue)
            {
                bool value = set.DisplayCosts.Value;
                patch.DisplayCosts = PatchValue<bool?>.Of(value);
            }

            if (set.ExcludedContentTypes != null)
            {
                patch.ExcludedContentTypes = PatchValue<List<string>>.Of(ValidContentTypes(set.ExcludedContentTypes));
            }

            // Resets run after every set value has been put into the patch, so Reset can see when
            // a request both sets and resets one name and refuse it instead of letting one
            // silently win.
            foreach (string name in reset)
            {
                switch (name)
                {
                    case SettingNames.MaxConcurrentTranslationJobs:
                        patch.MaxConcurrentTranslationJobs = Reset(patch.MaxConcurrentTranslationJobs, name);
                        break;
                    case SettingNames.MaxConcurrentJobsPerBatch:
                        patch.MaxConcurrentJobsPerBatch = Reset(patch.MaxConcurrentJobsPerBatch, name);
                        break;
                    case SettingNames.SkipSharedFields:
                        patch.SkipSharedFieldsDuringTranslation = Reset(patch.SkipSharedFieldsDuringTranslation, name);
                        break;
                    case SettingNames.DisplayCosts:
                        patch.DisplayCosts = Reset(patch.DisplayCosts, name);
                        break;
                    case SettingNames.ExcludedContentTypes:
                        patch.ExcludedContentTypes = Reset(patch.ExcludedContentTypes, name);
                        break;
                }
            }

            _settings.Update(patch);
        }

        /// <summary>
        ///     The content type of a content item of a mounted store, by its name plus its key. The key is the
        ///     one an exclusion of a content type is saved under. The name is the registered one of that type.
        /// </summary>
        /// <param name="storeId">The identifier of the mounted store of the item.</param>
        /// <param name="itemId">The identifier of the item.</param>
        /// <returns>The content type of the item.</returns>
        public TranslationContentTypeDto ContentTypeOf(string storeId, string itemId)
        {
            string store = (storeId ?? string.Empty).Trim();
            // An empty store or an unreadable or empty item identifier is refused before any store
            // is resolved.
            if (store.Length == 0 || !Guid.TryParse(itemId, out Guid itemGuid) || itemGuid == Guid.Empty)
            {
                throw Refuse("content-type-unknown", "Pick an item in a content tree.");
            }

            ContentBackend backend = Backend(store)
                ?? throw Refuse("content-type-unknown", $"There is no content store \"{store}\".");
            // The type is read in the store's default locale, or else its first locale; a store
            // with no locale gives no type and is refused below.
            string locale = backend.DefaultLocale ?? backend.Locales.FirstOrDefault()?.Code;

            ContentTypeView type = null;
            try
            {
                if (locale != null)
                {
                    type = backend.Types?.DescribeTypeOf(
                        new ContentRef(store, itemGuid, locale, VersionSelector.Current));
                }
            }
            catch (Exception)
            {
                type = null;
            }

            if (type == null)
            {
                throw Refuse("content-type-unknown", "The content type of this item cannot be read.");
            }

            return new TranslationContentTypeDto
            {
                Key = type.Schema.TypeKey,
                Name = type.Name,
                Known = true,
                Store = store,
            };
        }

        // ------------------------------------------------------------------ providers

        /// <summary>
        ///     The definition of the service by its name, for which case does not matter. A name that no
        ///     definition describes is refused.
        /// </summary>
        private TranslationProviderDefinition Definition(string serviceName)
        {
            string name = (serviceName ?? string.Empty).Trim();
            return _definitions.FirstOrDefault(definition =>
                       string.Equals(definition.ServiceName, name, StringComparison.OrdinalIgnoreCase))
                   ?? throw Refuse("provider-unknown", $"There is no translation service \"{name}\".");
        }

        /// <summary>
        ///     Every setting a service has, the two every one of them has - the display name and the languages
        ///     it translates - first and always, and the ones its definition describes after them, with no
        ///     setting appearing twice.
        /// </summary>
        private static IEnumerable<TranslationProviderField> FieldsOf(TranslationProviderDefinition definition)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The display name and the languages always come first; a definition field with one of
            // their names, in any case, is skipped, as is any later repeat.
            foreach (TranslationProviderField field in new[]
                     {
                         TranslationProviderField.DisplayName, TranslationProviderField.SupportedLanguages,
                     }.Concat(definition.Fields))
            {
                if (field != null && seen.Add(field.Name))
                {
                    yield return field;
                }
            }
        }

        /// <summary>
        ///     Checks a value that a page saves against the setting it belongs to: a required setting must have
        ///     a value, a number is a whole number, a choice is one of its values, a
        ///     <see cref="TranslationProviderFieldType.ModelReference" /> is one of the configured models and the
        ///     languages are ones the mounted content knows. An empty value means there is none.
        /// </summary>
        /// <exception cref="TranslationSettingsRefusedException">The value is not one the setting has.</exception>
        private string Normalize(TranslationProviderField field, string raw)
        {
            // A field that is sent as null is cleared, unless it is required.
            if (raw == null)
            {
                if (field.Required)
                {
                    throw Refuse("provider-field-required", $"\"{field.Label}\" is required.");
                }

                return null;
            }

            // Multiline and secret values keep their surrounding whitespace and only have line
            // endings unified, while every other type is trimmed; e.g. " key " stays " key " as a
            // secret but becomes "key" as text.
            string value = field.Type == TranslationProviderFieldType.Multiline
                           || field.Type == TranslationProviderFieldType.Secret
                ? raw.Replace("\r\n", "\n")
                : raw.Trim();
            // The length is checked after normalizing line endings, so "\r\n" counts as one
            // character.
            if (value.Length > MaxTextLength)
            {
                throw Refuse("provider-field-invalid",
                    $"\"{field.Label}\" can have at most {MaxTextLength} characters.");
            }

            switch (field.Type)
            {
                case TranslationProviderFieldType.Text:
                    if (value.IndexOf('\n') >= 0)
                    {
                        throw Refuse("provider-field-invalid", $"\"{field.Label}\" is one line.");
                    }

                    break;
                case TranslationProviderFieldType.Number:
                    if (value.Length > 0)
                    {
                        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
                        {
                            throw Refuse("provider-field-invalid", $"\"{field.Label}\" is a whole number.");
                        }

                        // The number is saved in its invariant form, so "+007" is saved as "7"; an
                        // empty number stays empty and is handled as no value below.
                        value = number.ToString(CultureInfo.InvariantCulture);
                    }

                    break;
                case TranslationProviderFieldType.Checkbox:
                    // A checkbox is saved as "1" for "1" or any casing of "true" and as empty
                    // otherwise, so an unchecked box clears the field or is refused when required.
                    value = value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                        ? "1"
                        : string.Empty;
                    break;
                case TranslationProviderFieldType.Choice:
                    // Choices match by exact case, unlike language codes.
                    if (value.Length > 0
                        && !field.Options.Any(option => string.Equals(option.Value, value, StringComparison.Ordinal)))
                    {
                        throw Refuse("provider-field-invalid",
                            $"Pick one of the listed values for \"{field.Label}\".");
                    }

                    break;
                case TranslationProviderFieldType.ModelReference:
                    if (value.Length > 0)
                    {
                        // Braces are stripped so both "{guid}" and a bare guid parse; the model
                        // must be a selectable chat model and is saved in upper-case braced form,
                        // the same form FieldDto offers.
                        if (!Guid.TryParse(value.Trim(new[] { '{', '}' }), out Guid modelId)
                            || !ModelChoices().ContainsKey(modelId))
                        {
                            throw Refuse("model-unknown",
                                $"Pick one of the listed models for \"{field.Label}\".");
                        }

                        value = modelId.ToString("B").ToUpperInvariant();
                    }

                    break;
                case TranslationProviderFieldType.Languages:
                    IReadOnlyDictionary<string, string> languages = LanguageChoices();
                    List<string> kept = new List<string>();
                    foreach (string code in TranslationProviderConfig.SplitList(value))
                    {
                        // A code is saved with the casing the mounted content uses, so "EN"
                        // becomes "en" when a store lists "en"; unknown codes refuse the whole
                        // value.
                        string choice = languages.Keys.FirstOrDefault(
                            language => string.Equals(language, code, StringComparison.OrdinalIgnoreCase));
                        if (choice == null)
                        {
                            throw Refuse("language-unknown",
                                $"\"{code}\" is not a language of the mounted content.");
                        }

                        kept.Add(choice);
                    }

                    value = string.Join("|", kept);
                    break;
            }

            // Whatever a type normalized to empty is treated as no value, so it is refused when
            // required and cleared otherwise.
            if (value.Length == 0)
            {
                if (field.Required)
                {
                    throw Refuse("provider-field-required", $"\"{field.Label}\" is required.");
                }

                return null;
            }

            return value;
        }

        /// <summary>
        ///     The answer of a setting and where it is set: the saved value, or for a secret whether it is set,
        ///     the choices a restricted setting has and the languages and models a page lets one point at.
        /// </summary>
        private static TranslationProviderFieldDto FieldDto(TranslationProviderField field,
            TranslationProviderConfig config, IReadOnlyDictionary<string, string> languages,
            IReadOnlyDictionary<Guid, string> models)
        {
            string value = config?.GetField(field.Name);
            TranslationProviderFieldDto dto = new TranslationProviderFieldDto { Field = field };
            // A secret's value is never answered, only whether one is saved.
            if (field.Type == TranslationProviderFieldType.Secret)
            {
                dto.IsSet = value != null;
                return dto;
            }

            dto.Value = value;
            switch (field.Type)
            {
                case TranslationProviderFieldType.ModelReference:
                    dto.Options = models
                        .Select(model => new TranslationProviderFieldOption(
                            model.Key.ToString("B").ToUpperInvariant(), model.Value))
                        .ToList();
                    // A saved reference is answered in the same braced upper-case form as its
                    // options, so the page can match it to one of them.
                    Guid? modelId = config?.GetReferenceFieldId(field.Name);
                    if (modelId.HasValue)
                    {
                        dto.Value = modelId.Value.ToString("B").ToUpperInvariant();
                    }

                    break;
                case TranslationProviderFieldType.Languages:
                    dto.Options = languages
                        .Select(language => new TranslationProviderFieldOption(language.Key, language.Value))
                        .ToList();
                    break;
                default:
                    dto.Options = field.Options.ToList();
                    break;
            }

            return dto;
        }

        // ------------------------------------------------------------------ candidates of the chooser

        /// <summary>
        ///     The languages of the mounted content, by their code, with the names of the locales. When more
        ///     than one store has a language, the name the first of them gives is taken.
        /// </summary>
        private IReadOnlyDictionary<string, string> LanguageChoices()
        {
            Dictionary<string, string> collected =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ContentStore store in Stores())
            {
                ContentBackend backend = Backend(store.Id);
                if (backend == null)
                {
                    continue;
                }

                foreach (ContentStoreLocale locale in backend.Locales)
                {
                    // Codes are compared without case and the first store listing a code names it;
                    // null locales are skipped.
                    if (locale != null && !collected.ContainsKey(locale.Code))
                    {
                        collected[locale.Code] = locale.DisplayName;
                    }
                }
            }

            // Languages are sorted by code so the page lists them in a stable order whatever order
            // the stores come in.
            return collected.OrderBy(language => language.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(language => language.Key, language => language.Value,
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        ///     The AI models that are configured and selectable, by their identifier - the notation a
        ///     reference field is saved in - with the name of the model.
        /// </summary>
        private IReadOnlyDictionary<Guid, string> ModelChoices()
        {
            return (_models?.GetAll() ?? new List<AiModelConfig>())
                .Where(model => model != null && !model.Id.IsEmpty && model.Kind == AiModelKind.Chat)
                .OrderBy(model => model.DisplayName ?? model.Key, StringComparer.OrdinalIgnoreCase)
                .GroupBy(model => model.Id.Value)
                .ToDictionary(group => group.Key,
                    group => group.First().DisplayName ?? group.First().Key);
        }

        /// <summary>
        ///     The content types that may be taken over: keys that are already taken over, and keys of content
        ///     types a mounted store knows - so that no mistake of a page takes an unrelated value over.
        /// </summary>
        private List<string> ValidContentTypes(IEnumerable<string> keys)
        {
            // The keys excluded so far come from the effective settings, so a key taken over
            // earlier survives even after its store is unmounted.
            HashSet<string> taken = new HashSet<string>(_settings.Get().ExcludedContentTypes, StringComparer.Ordinal);
            List<string> result = new List<string>();
            foreach (string requested in keys)
            {
                string key = (requested ?? string.Empty).Trim();
                // Blank keys and repeats are dropped rather than refused; the first occurrence
                // keeps its place, so " a", "a", "" yields just "a".
                if (key.Length == 0 || result.Contains(key, StringComparer.Ordinal))
                {
                    continue;
                }

                if (!taken.Contains(key) && NameOfType(key) == null)
                {
                    // A key is refused only when it is neither already excluded nor known to a
                    // mounted store, so an exclusion whose type has since disappeared can still be
                    // saved again unchanged.
                    throw Refuse("content-type-unknown", $"No mounted content has the content type \"{key}\".");
                }

                result.Add(key);
            }

            return result;
        }

        /// <summary>
        ///     The value of every setting as it is taken over, where a setting that was left out appears the
        ///     way it acts when taken over.
        /// </summary>
        private TranslationSettingsValuesDto ValuesDto(TranslationConfig config)
        {
            return new TranslationSettingsValuesDto
            {
                MaxConcurrentTranslationJobs = config.MaxConcurrentTranslationJobs > 0
                    ? config.MaxConcurrentTranslationJobs
                    : 4,
                MaxConcurrentJobsPerBatch = Math.Max(0, config.MaxConcurrentJobsPerBatch),
                SkipSharedFields = config.SkipSharedFieldsDuringTranslation,
                DisplayCosts = config.DisplayCosts,
                ExcludedContentTypes = config.ExcludedContentTypes.Select(TypeDto).ToList(),
            };
        }

        /// <summary>
        ///     A content type that is taken over, with its registered name, when a mounted store knows it, and
        ///     its key otherwise.
        /// </summary>
        private TranslationContentTypeDto TypeDto(string key)
        {
            string name = NameOfType(key);
            // A key no mounted store knows is still answered, with the key as its name and marked
            // as unknown.
            return new TranslationContentTypeDto { Key = key, Name = name ?? key, Known = name != null };
        }

        /// <summary>
        ///     Which settings are not left to the default that is calculated from the state.
        /// </summary>
        private static List<string> Customized(TranslationConfigPatch overrides)
        {
            List<string> customized = new List<string>();
            if (overrides.MaxConcurrentTranslationJobs.IsSpecified)
            {
                customized.Add(SettingNames.MaxConcurrentTranslationJobs);
            }

            if (overrides.MaxConcurrentJobsPerBatch.IsSpecified)
            {
                customized.Add(SettingNames.MaxConcurrentJobsPerBatch);
            }

            if (overrides.SkipSharedFieldsDuringTranslation.IsSpecified)
            {
                customized.Add(SettingNames.SkipSharedFields);
            }

            if (overrides.DisplayCosts.IsSpecified)
            {
                customized.Add(SettingNames.DisplayCosts);
            }

            if (overrides.ExcludedContentTypes.IsSpecified)
            {
                customized.Add(SettingNames.ExcludedContentTypes);
            }

            return customized;
        }

        /// <summary>
        ///     The registered name of the content type under a key, when a mounted store knows one.
        /// </summary>
        private string NameOfType(string key)
        {
            foreach (ContentStore store in Stores())
            {
                // A store that throws is skipped, so the next store may still name the key.
                try
                {
                    string name = Backend(store.Id)?.Types?.DescribeType(store.Id, key)?.Name;
                    if (name != null)
                    {
                        return name;
                    }
                }
                catch (Exception)
                {
                    // A store that cannot be read does not decide what the registered name is.
                }
            }

            return null;
        }

        /// <summary>
        /// A failure while listing stores is treated as no stores, so languages and names stay
        /// empty instead of failing the whole page.
        /// </summary>
        private IEnumerable<ContentStore> Stores()
        {
            try
            {
                return (_stores?.Stores ?? Array.Empty<ContentStore>()).Where(store => store != null).ToList();
            }
            catch (Exception)
            {
                return Array.Empty<ContentStore>();
            }
        }

        /// <summary>
        /// A store that cannot be resolved counts as absent; callers skip it or refuse.
        /// </summary>
        private ContentBackend Backend(string storeId)
        {
            try
            {
                return _stores?.Resolve(storeId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ------------------------------------------------------------------ helpers

        private static PatchValue<T> Reset<T>(PatchValue<T> current, string name)
        {
            // A name that is both set and reset in one request is refused, because either result
            // would drop half of what the page asked for.
            if (current.IsSpecified)
            {
                throw Refuse("setting-set-and-reset", $"\"{name}\" cannot be set and reset at once.");
            }

            // A reset is a specified patch value holding the default of T, which is null for the
            // nullable settings and the list, so the store's own default takes over again rather
            // than the setting being left out.
            return PatchValue<T>.Of(default(T));
        }

        private static TranslationSettingsRefusedException Refuse(string code, string message) =>
            new TranslationSettingsRefusedException(code, message);
    }
}

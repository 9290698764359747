using Newtonsoft.Json;
using System.Collections.Generic;

namespace Ixrovik.Settings
{
    /// <summary>
    ///     The translation settings as a page shows them: the providers with the setting each of them has
    ///     configured and what it offers to choose from, the settings of the translation as they act, the
    ///     languages that can be chosen and every value calculated from the state as the one it would act as,
    ///     with the settings that are not left to it.
    /// </summary>
    [PreserveNames]
    public sealed class TranslationSettingsAnswer
    {
        /// <summary>
        ///     The translation providers - every one a definition describes, with the setting it has configured,
        ///     or none at all - in the order a page shows them in.
        /// </summary>
        [JsonProperty("providers")]
        public List<TranslationProviderDto> Providers { get; set; } = new List<TranslationProviderDto>();

        /// <summary>
        ///     The settings of the translation as they act.
        /// </summary>
        [JsonProperty("settings")]
        public TranslationSettingsValuesDto Settings { get; set; } = new TranslationSettingsValuesDto();

        /// <summary>
        ///     The value every setting has unless the user changes it - calculated from the state, taken over
        ///     whenever a setting is left out.
        /// </summary>
        [JsonProperty("defaults")]
        public TranslationSettingsValuesDto Defaults { get; set; } = new TranslationSettingsValuesDto();

        /// <summary>
        ///     The names of the settings the user has set; the rest is calculated from the state.
        /// </summary>
        [JsonProperty("customized")]
        public List<string> Customized { get; set; } = new List<string>();

        /// <summary>
        ///     Every language that may be translated between, by its code.
        /// </summary>
        [JsonProperty("languages")]
        public List<TranslationLanguageDto> Languages { get; set; } = new List<TranslationLanguageDto>();
    }

    /// <summary>
    ///     A translation provider, which carries either the setting it has configured or just the name and
    ///     says that no settings are configured for it.
    /// </summary>
    [PreserveNames]
    public sealed class TranslationProviderDto
    {
        /// <summary>
        ///     Whether settings are configured for the provider.
        /// </summary>
        [JsonProperty("configured")]
        public bool Configured { get; set; }

        /// <summary>
        ///     The service the provider carries jobs out with.
        /// </summary>
        [JsonProperty("serviceName")]
        public string ServiceName { get; set; } = string.Empty;

        /// <summary>
        ///     The name of the provider.
        /// </summary>
        [JsonProperty("displayName")]
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        ///     Every setting the provider has, with the value a page shows it and its choices.
        /// </summary>
        [JsonProperty("fields")]
        public List<TranslationProviderFieldDto> Fields { get; set; } = new List<TranslationProviderFieldDto>();
    }
}

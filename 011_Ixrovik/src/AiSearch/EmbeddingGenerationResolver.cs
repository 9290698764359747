/*
 * Turns an embedding generation row into the provider, model, dimensions and prefixes used to
 * build or query that generation's index. When there is no generation, or its model name is blank,
 * it uses the current embeddings settings instead. ResolveActiveAsync reads the active generation
 * from the repository and passes it to ResolveAsync. SnapshotCurrentSettings does the reverse: it
 * captures the current settings into a new Building generation for the caller to persist.
 * ResolveAsync then reuses that row's stored model name, dimensions and prefixes even if the
 * settings change later.
 */
using System;
using System.Threading.Tasks;
using Ixrovik.Search;
using Ixrovik.Settings;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Resolved provider + model + prefix pair used to build/query a single index generation.
    /// </summary>
    public class EmbeddingGenerationConfig
    {
        public int    GenerationId { get; set; }
        public AiProviderConfig ProviderItem { get; set; }
        public AiModelConfig    ModelItem    { get; set; }
        public string ModelName    { get; set; }
        public int?   Dimensions   { get; set; }
        public bool   SupportsImages { get; set; }
        public string QueryPrefix  { get; set; }
        public string DocumentPrefix { get; set; }

        /// <summary>
        /// Only a provider and a non-blank model name are required; ModelItem and Dimensions may
        /// still be null. A fallback config made while no embeddings model is selected is therefore
        /// not usable.
        /// </summary>
        public bool IsUsable => ProviderItem != null && !string.IsNullOrWhiteSpace(ModelName);
    }

    /// <summary>
    /// Resolution order:
    /// <list type="number">
    ///   <item>Generation row's pinned ProviderItemId + ModelItemId with its stored model name, dimensions and prefixes.</item>
    ///   <item>Without a generation or its model name, fallback to the current embeddings settings.</item>
    /// </list>
    /// </summary>
    public class EmbeddingGenerationResolver : IEmbeddingGenerationResolver
    {
        /// <summary>
        /// Stamped on every generation built by SnapshotCurrentSettings.
        /// </summary>
        public const int    CurrentPayloadVersion = 2;
        /// <summary>
        /// Both default prefixes are written into a snapshot only when the selected model supports
        /// image input.
        /// </summary>
        public const string DefaultQueryPrefix    = "task: search result | query: ";
        public const string DefaultDocumentPrefix = "title: none | text: ";

        private readonly IEmbeddingRepository _embeddingRepository;
        private readonly IxrovikSettings     _ixrovikSettings;
        private readonly ITraceLog            _traceLog;

        public EmbeddingGenerationResolver(
            IEmbeddingRepository embeddingRepository,
            IxrovikSettings ixrovikSettings,
            ITraceLog traceLog)
        {
            _embeddingRepository = embeddingRepository;
            _ixrovikSettings    = ixrovikSettings;
            _traceLog            = traceLog;
        }

        public async Task<EmbeddingGenerationConfig> ResolveActiveAsync()
        {
            // A null active generation is allowed here; ResolveAsync then falls back to the
            // current settings.
            var generation = await _embeddingRepository.GetActiveGenerationAsync();
            return await ResolveAsync(generation);
        }

        public Task<EmbeddingGenerationConfig> ResolveAsync(EmbeddingGeneration generation)
        {
            // A blank model name counts the same as a missing generation, but its id is kept. For
            // example, generation 7 with an empty name yields GenerationId 7 with the model from
            // settings.
            if (generation == null || string.IsNullOrWhiteSpace(generation.ModelName))
            {
                // No usable generation snapshot: fall back to the current embedding settings.
                var provider = _ixrovikSettings?.GetEmbeddingsProviderConfig();
                var model    = _ixrovikSettings?.GetEmbeddingsModelConfig();
                // In the fallback, SupportsImages is always false and both prefixes are null,
                // whatever the settings say about image input.
                return Task.FromResult(new EmbeddingGenerationConfig
                {
                    GenerationId  = generation?.GenerationId ?? 0,
                    ProviderItem  = provider,
                    ModelItem     = model,
                    ModelName     = model?.ModelName,
                    Dimensions    = _ixrovikSettings?.GetEmbeddingsDimensions(),
                    SupportsImages = false,
                    QueryPrefix   = null,
                    DocumentPrefix = null
                });
            }

            // If a lookup throws, it is logged as a warning and the pinned item stays null. The
            // config is still returned, but IsUsable is false when the provider is null.
            AiProviderConfig pinnedProvider = null;
            AiModelConfig    pinnedModel    = null;
            try
            {
                if (generation.ProviderItemId.HasValue)
                {
                    pinnedProvider = _ixrovikSettings?.GetProviderConfigById(new SettingsId(generation.ProviderItemId.Value));
                }
                if (generation.ModelItemId.HasValue)
                {
                    pinnedModel = _ixrovikSettings?.GetModelConfigById(new SettingsId(generation.ModelItemId.Value));
                }
            }
            catch (Exception ex)
            {
                _traceLog?.Warn<EmbeddingGenerationResolver>($"Failed to resolve pinned items for generation {generation.GenerationId}: {ex.Message}");
            }

            // Model name, dimensions, image support and prefixes come from the row, not from
            // settings, so queries match how the generation was built even when ModelItem is null.
            return Task.FromResult(new EmbeddingGenerationConfig
            {
                GenerationId  = generation.GenerationId,
                ProviderItem  = pinnedProvider,
                ModelItem     = pinnedModel,
                ModelName     = generation.ModelName,
                Dimensions    = generation.Dimensions,
                SupportsImages = generation.SupportsImages,
                QueryPrefix   = generation.QueryPrefix,
                DocumentPrefix = generation.DocumentPrefix
            });
        }

        /// <summary>
        /// Builds a new generation snapshot from the currently selected provider and model.
        /// Does not persist the generation.
        /// </summary>
        public EmbeddingGeneration SnapshotCurrentSettings(string rebuildId)
        {
            var provider = _ixrovikSettings?.GetEmbeddingsProviderConfig();
            var model    = _ixrovikSettings?.GetEmbeddingsModelConfig();
            // Null settings count as no image support.
            var supportsImages = _ixrovikSettings?.GetEmbeddingsSupportsImageInput() ?? false;

            // No GenerationId is assigned and nothing is saved; the caller stores this row.
            return new EmbeddingGeneration
            {
                Status         = EmbeddingGenerationStatus.Building,
                ProviderItemId = provider?.Id.Value,
                ModelItemId    = model?.Id.Value,
                ModelName      = model?.ModelName,
                Dimensions     = _ixrovikSettings?.GetEmbeddingsDimensions(),
                SupportsImages = supportsImages,
                QueryPrefix    = supportsImages ? DefaultQueryPrefix : null,
                DocumentPrefix = supportsImages ? DefaultDocumentPrefix : null,
                PayloadVersion = CurrentPayloadVersion,
                RebuildId      = rebuildId
            };
        }
    }
}

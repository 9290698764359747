/*
 * Turns model ids, keys and root-settings defaults into AiModel or AiImageModel snapshots by
 * loading the stored config and passing it through FromConfig. Id-based lookups go through
 * GetModelConfig, which returns null for Guid.Empty without querying the store.
 */
using System;
using Ixrovik.Content.Contracts;
using Ixrovik.Settings;

namespace Ixrovik.Ai
{
    public class AiModelResolver : IAiModelResolver
    {
        private readonly IRootSettingsStore _rootSettings;
        private readonly IAiModelStore _models;

        public AiModelResolver(IRootSettingsStore rootSettings, IAiModelStore models)
        {
            _rootSettings = rootSettings ?? throw new ArgumentNullException(nameof(rootSettings));
            _models = models ?? throw new ArgumentNullException(nameof(models));
        }

        public AiModel GetModel(Guid modelId) => AiModel.FromConfig(GetModelConfig(modelId));

        public AiImageModel GetImageModel(Guid modelId) => AiImageModel.FromConfig(GetModelConfig(modelId));

        public AiImageModel ResolveImageModel(ContentReferenceValue reference)
        {
            // Only Entry references whose Target parses as a Guid resolve, and a null reference or
            // any other kind gives null.
            return reference is { Kind: ContentReferenceKind.Entry }
                && Guid.TryParse(reference.Target, out var modelId)
                ? GetImageModel(modelId)
                : null;
        }

        /// <summary>
        /// A blank key gives null without a store lookup.
        /// </summary>
        public AiModel GetModelByKey(string key) =>
            string.IsNullOrWhiteSpace(key) ? null : AiModel.FromConfig(_models.GetByKey(key));

        public AiModel GetDefaultChatModel()
        {
            var id = _rootSettings.Get().DefaultChatModelId;
            // An unset default gives null, and otherwise its inner Guid goes through the usual id
            // lookup.
            return id == null ? null : GetModel(id.Value.Value);
        }

        public AiImageModel GetDefaultImageModel()
        {
            var id = _rootSettings.Get().DefaultImageModelId;
            return id == null ? null : GetImageModel(id.Value.Value);
        }

        public AiModelConfig GetModelConfig(Guid modelId) =>
            modelId == Guid.Empty ? null : _models.Get(new SettingsId(modelId));
    }
}

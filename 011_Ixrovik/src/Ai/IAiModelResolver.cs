using Ixrovik.Content.Contracts;
using Ixrovik.Settings;
using System;

namespace Ixrovik.Ai;

/// <summary>
/// Resolves AI model and image model GUIDs against the configured settings,
/// falling back through tenant and root defaults when the requested model
/// is missing.
///
/// Stateless — implementations hold only references to ISettingsProvider.
/// </summary>
public interface IAiModelResolver
{
    /// <summary>
    /// Resolves a chat/completion model by GUID. Falls back through
    /// tenant default → root default → null.
    /// </summary>
    AiModel GetModel(Guid modelId);

    /// <summary>
    /// Resolves an image model by GUID, using the centralized image-model
    /// lookup so tenant scoping and default fallback stay consistent.
    /// </summary>
    AiImageModel GetImageModel(Guid modelId);

    /// <summary>
    /// Resolves an image model from a content reference rather than a GUID.
    /// </summary>
    AiImageModel ResolveImageModel(ContentReferenceValue reference);

    /// <summary>
    /// Resolves a model by its configuration key (used by re-agents that
    /// reference models by name).
    /// </summary>
    AiModel GetModelByKey(string key);

    /// <summary>
    /// Resolves the configured default chat model (tenant covered, root fallback).
    /// </summary>
    AiModel GetDefaultChatModel();

    /// <summary>
    /// Resolves the configured default image model (tenant covered, root fallback).
    /// </summary>
    AiImageModel GetDefaultImageModel();

    /// <summary>
    /// Resolves the <i>configuration</i> of a chat model (its max context tokens)
    /// by GUID, using the same tenant→root scoping as <see cref="GetModel"/>.
    /// </summary>
    AiModelConfig GetModelConfig(Guid modelId);
}

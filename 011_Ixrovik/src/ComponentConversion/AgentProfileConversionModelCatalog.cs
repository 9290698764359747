/*
 * Builds the list of chat models offered for component conversion from the default agent profile,
 * and maps a chosen model id back to an AiModel. GetModels and Resolve both go through
 * SelectableModels, which resolves each id in the profile's "Models" field, keeps chat models that
 * have a model name, drops duplicate ids, and then adds the profile's default model if it is not
 * already there. A failure to resolve one id skips that entry instead of failing the whole list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Ai;
using Ixrovik.Settings;

namespace Ixrovik.ComponentConversion;

/// <summary>Exposes only chat models that the default agent profile can actually invoke</summary>
public sealed class AgentProfileConversionModelCatalog : IConversionModelCatalog
{
    private readonly IAiModelResolver _resolver;
    private readonly ITraceLog _traceLog;

    public AgentProfileConversionModelCatalog(IAiModelResolver resolver, ITraceLog traceLog)
    {
        _resolver = resolver;
        _traceLog = traceLog;
    }

    /// <summary>Returns all selectable chat models and the default agent profile's model</summary>
    public (System.Collections.Generic.List<ConversionModelOption> Models, Guid? DefaultModelId) GetModels()
    {
        try
        {
            var profile = AiHelper.GetDefaultAgentProfile();
            if (profile == null)
                return (new System.Collections.Generic.List<ConversionModelOption>(), null);

            // The label falls back in order: DisplayName, then Key, then ModelName. For example, a
            // blank DisplayName with Key "fast" shows "fast".
            var models = SelectableModels(profile)
                .Select(config => new ConversionModelOption
                {
                    Id = config.Id.Value,
                    Name = string.IsNullOrWhiteSpace(config.DisplayName)
                        ? (string.IsNullOrWhiteSpace(config.Key) ? config.ModelName : config.Key)
                        : config.DisplayName
                })
                .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // This id comes straight from profile.GetModel(), so it can name a model that
            // SelectableModels left out because its config did not resolve or had no model name.
            return (models, profile.GetModel()?.ItemId);
        }
        catch (Exception ex)
        {
            // Any failure gives an empty list and no default, so callers never see the exception.
            _traceLog?.Warn<AgentProfileConversionModelCatalog>("Component conversion: listing models failed: " + ex.Message);
            return (new System.Collections.Generic.List<ConversionModelOption>(), null);
        }
    }

    /// <summary>Resolves a model from the profile's selectable chat models</summary>
    public AiModel Resolve(Guid? modelId, out string error)
    {
        error = null;
        var profile = AiHelper.GetDefaultAgentProfile();
        if (profile == null)
        {
            error = "No AI model is configured for the default agent profile.";
            return null;
        }

        AiModel model;
        // A null id and Guid.Empty both mean "use the profile's default model".
        if (modelId.HasValue && modelId.Value != Guid.Empty)
        {
            // An id is accepted only if it is in the selectable set, so a model the resolver knows
            // but the profile does not list is rejected.
            var config = SelectableModels(profile).FirstOrDefault(item => item.Id.Value == modelId.Value);
            model = config != null ? AiModel.FromConfig(config) : null;
            if (model == null)
            {
                error = "The selected AI model is not available.";
                return null;
            }
        }
        else
        {
            model = profile.GetModel();
        }

        // Covers the default branch when the profile has no model.
        if (model == null) error = "No AI model is configured for the default agent profile.";
        return model;
    }

    private System.Collections.Generic.List<AiModelConfig> SelectableModels(AgentProfile profile)
    {
        var result = new System.Collections.Generic.List<AiModelConfig>();
        // Without a resolver nothing is selectable, so Resolve with an explicit id reports the
        // model as unavailable.
        if (_resolver == null)
            return result;

        foreach (var id in profile.GetMultiListFieldIds("Models"))
            Collect(id, result);

        var defaultModel = profile.GetModel();
        // The default model is added without checking that it is a chat model; only its model name
        // must be present.
        if (defaultModel?.ItemId != null && result.All(config => config.Id.Value != defaultModel.ItemId.Value))
        {
            var config = SafeConfig(defaultModel.ItemId.Value);
            if (config != null && !string.IsNullOrWhiteSpace(config.ModelName))
                result.Add(config);
        }

        return result;
    }

    private void Collect(Guid id, System.Collections.Generic.List<AiModelConfig> result)
    {
        var config = SafeConfig(id);
        if (config == null)
            return;
        if (config.Kind == AiModelKind.Chat && !string.IsNullOrWhiteSpace(config.ModelName)
            && result.All(c => c.Id.Value != config.Id.Value))
            result.Add(config);
    }

    private AiModelConfig SafeConfig(Guid id)
    {
        // Any resolver exception becomes null, which callers treat as a missing model.
        try { return _resolver.GetModelConfig(id); } catch (Exception) { return null; }
    }
}

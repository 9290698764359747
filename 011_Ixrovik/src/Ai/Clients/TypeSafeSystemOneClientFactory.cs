using System;
using Ixrovik.Search;
using Ixrovik.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Ai.Clients
{
    /// <summary>
    /// Makes the System One client for a decision model from the model's provider entry.
    /// </summary>
    public static class TypeSafeSystemOneClientFactory
    {
        /// <summary>
        /// The provider type of the model's provider entry; null when the model names no provider
        /// or the entry is not found.
        /// </summary>
        public static string ResolveProviderType(AiModel model)
        {
            return ProviderOf(model)?.ProviderType;
        }

        public static TypeSafeSystemOneClient Create(AiModel model, Ixrovik.ITraceLog traceLog)
        {
            var provider = ProviderOf(model)
                ?? throw new InvalidOperationException($"The model '{model?.Name}' has no provider entry for System One validation.");

            var credentials = DependencyInjection.ServiceLocator.ServiceProvider?
                .GetService<IAiProviderSecretResolver>()?
                .Resolve(provider);
            var baseUrl = credentials?.BaseUrl ?? provider.ApiBaseUrl;
            if (string.IsNullOrWhiteSpace(baseUrl) && TypeSafeSearchValidation.IsOpenRouterProvider(provider.ProviderType))
            {
                baseUrl = TypeSafeSearchValidation.OpenRouterDefaultBaseUrl;
            }

            return new TypeSafeSystemOneClient(
                credentials?.ApiKey ?? provider.ApiKey,
                baseUrl,
                traceLog,
                TypeSafeSearchValidation.ServiceName(provider.ProviderType));
        }

        private static AiProviderConfig ProviderOf(AiModel model)
        {
            if (model?.ProviderId == null || model.ProviderId == Guid.Empty)
            {
                return null;
            }

            return DependencyInjection.ServiceLocator.ServiceProvider?
                .GetService<IAiProviderStore>()?
                .Get(new SettingsId(model.ProviderId.Value));
        }
    }
}

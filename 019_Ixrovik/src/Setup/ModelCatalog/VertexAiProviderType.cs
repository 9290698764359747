/*
 * Supplies a fixed catalog of Vertex AI models without calling any API: ListModelsAsync ignores
 * the provider settings and returns fresh copies of a static table, sorted by model type and then
 * by name. Copying each entry keeps callers from altering the shared table, since the DTOs have
 * public setters and mutable lists. The default base URL carries a literal YOUR_PROJECT_ID
 * segment. Provider matching is by the id "vertex", ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Setup.ModelCatalog
{
    public class VertexAiProviderType : IAiProviderType
    {
        public string ProviderId
        {
            get { return "vertex"; }
        }

        public string DisplayName
        {
            get { return "Google Vertex AI"; }
        }

        public string DefaultBaseUrl
        {
            get { return "https://global-aiplatform.googleapis.com/v1/projects/YOUR_PROJECT_ID/locations/global/endpoints/openapi"; }
        }

        public bool IsStaticCatalog
        {
            get { return true; }
        }

        /// <summary>
        /// A null provider or empty ProviderType returns false; otherwise only "vertex" in any
        /// casing matches.
        /// </summary>
        public bool CanHandle(AiProviderConfig provider)
        {
            if (provider == null) return false;
            return !string.IsNullOrEmpty(provider.ProviderType)
                && provider.ProviderType.Equals(ProviderId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The provider argument is never read, so even null returns the full list; the task is
        /// already completed and does no I/O.
        /// </summary>
        public Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider)
        {
            // Sorting uses the default string comparer, so "chat" entries come before
            // "embeddings", and within chat "Gemini 2.0 Flash 001" precedes "Gemini 2.5 Flash".
            var result = KnownModels
                .Select(Clone)
                .OrderBy(m => m.ModelType)
                .ThenBy(m => m.Name)
                .ToList();

            return Task.FromResult<IReadOnlyList<ProviderModelDto>>(result);
        }

        /// <summary>
        /// Deep copy: new modality lists, with null turned into empty, and a new pricing object
        /// when one exists. Pricing stays null for entries without one, as for every entry in the
        /// table. Sync fields such as IsInstalled and RawPricingJson are not copied and start at
        /// their defaults.
        /// </summary>
        private static ProviderModelDto Clone(ProviderModelDto model)
        {
            return new ProviderModelDto
            {
                Id = model.Id,
                Name = model.Name,
                Provider = model.Provider,
                Description = model.Description,
                ContextLength = model.ContextLength,
                MaxCompletionTokens = model.MaxCompletionTokens,
                ModelType = model.ModelType,
                InputModalities = new List<string>(model.InputModalities ?? new List<string>()),
                OutputModalities = new List<string>(model.OutputModalities ?? new List<string>()),
                Pricing = model.Pricing == null ? null : new ProviderModelPricingDto
                {
                    InputCostPerMillionTokens = model.Pricing.InputCostPerMillionTokens,
                    OutputCostPerMillionTokens = model.Pricing.OutputCostPerMillionTokens,
                    CachedInputCostPerMillionTokens = model.Pricing.CachedInputCostPerMillionTokens,
                    CacheWriteCostPerMillionTokens = model.Pricing.CacheWriteCostPerMillionTokens,
                    BatchInputCostPerMillionTokens = model.Pricing.BatchInputCostPerMillionTokens,
                    RequestCost = model.Pricing.RequestCost,
                    ImageCost = model.Pricing.ImageCost,
                    ImageOutputCost = model.Pricing.ImageOutputCost,
                    InputTextTokenCostPerMillion = model.Pricing.InputTextTokenCostPerMillion,
                    InputImageTokenCostPerMillion = model.Pricing.InputImageTokenCostPerMillion,
                    OutputImageTokenCostPerMillion = model.Pricing.OutputImageTokenCostPerMillion
                }
            };
        }

        /// <summary>
        /// One static read-only table shared by all instances; entries set id, name, type and
        /// modalities but no pricing, context length or token limits, so those stay null in the
        /// listed models.
        /// </summary>
        private static readonly IReadOnlyList<ProviderModelDto> KnownModels = new List<ProviderModelDto>
        {
            new ProviderModelDto
            {
                Id = "google/gemini-2.5-flash",
                Name = "Gemini 2.5 Flash",
                Provider = "google",
                Description = "Fast Gemini chat model on Vertex AI.",
                ModelType = "chat",
                InputModalities = new List<string> { "text", "image" },
                OutputModalities = new List<string> { "text" }
            },
            new ProviderModelDto
            {
                Id = "google/gemini-2.5-pro",
                Name = "Gemini 2.5 Pro",
                Provider = "google",
                Description = "Higher-capability Gemini chat model on Vertex AI.",
                ModelType = "chat",
                InputModalities = new List<string> { "text", "image" },
                OutputModalities = new List<string> { "text" }
            },
            new ProviderModelDto
            {
                Id = "google/gemini-2.0-flash-001",
                Name = "Gemini 2.0 Flash 001",
                Provider = "google",
                Description = "Widely available Gemini 2.0 Flash chat model for Vertex AI.",
                ModelType = "chat",
                InputModalities = new List<string> { "text", "image" },
                OutputModalities = new List<string> { "text" }
            },
            new ProviderModelDto
            {
                Id = "google/gemini-2.0-flash-lite-001",
                Name = "Gemini 2.0 Flash-Lite 001",
                Provider = "google",
                Description = "Lower-cost Gemini 2.0 Flash-Lite chat model for Vertex AI.",
                ModelType = "chat",
                InputModalities = new List<string> { "text", "image" },
                OutputModalities = new List<string> { "text" }
            },
            new ProviderModelDto
            {
                Id = "google/gemini-embedding-2-preview",
                Name = "Gemini Embedding 2 Preview",
                Provider = "google",
                Description = "Gemini text embedding model for Vertex AI. Availability may vary by region.",
                ModelType = "embeddings",
                InputModalities = new List<string> { "text" },
                OutputModalities = new List<string> { "embeddings" }
            }
        };
    }
}

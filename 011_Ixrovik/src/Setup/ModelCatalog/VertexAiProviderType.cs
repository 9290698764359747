/*
 * Registers Google Vertex AI as an AI provider with a fixed catalog of Gemini chat and embedding
 * models and a connection test. Listing returns clones of the catalog sorted by model type, then
 * by name, without any network call. The connection test takes the project and location from the
 * configured base URL and gets an access token from the provider's key or client credentials. It
 * then calls a one-item model listing for that project and turns the HTTP status into a message
 * naming the project and location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Setup.ModelCatalog;

/// <summary>
/// Enterprise Vertex AI model catalog. Vertex does not expose an OpenAI-compatible model listing, so
/// Ixrovik advertises the documented Gemini-on-Vertex model IDs directly.
/// The OpenAI-compatible endpoint accepts the provider-qualified <c>google/MODEL_ID</c> form.
/// </summary>
public class VertexAiProviderType : IAiProviderType, IAiProviderConnectionTester
{
    /// <summary>
    /// Matches a /projects/X/locations/Y pair in a path case-insensitively. For the default base
    /// URL it captures project 'YOUR_PROJECT_ID' and location 'global'.
    /// </summary>
    private static readonly Regex ProjectLocationPattern = new(
        "/projects/(?<project>[^/]+)/locations/(?<location>[^/]+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The Ids carry the google/ prefix. Because ListModelsAsync sorts its result, the order of
    /// this list does not decide what callers see.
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
            OutputModalities = new List<string> { "text" },
        },
        new ProviderModelDto
        {
            Id = "google/gemini-2.5-pro",
            Name = "Gemini 2.5 Pro",
            Provider = "google",
            Description = "Higher-capability Gemini chat model on Vertex AI.",
            ModelType = "chat",
            InputModalities = new List<string> { "text", "image" },
            OutputModalities = new List<string> { "text" },
        },
        new ProviderModelDto
        {
            Id = "google/gemini-2.0-flash-001",
            Name = "Gemini 2.0 Flash 001",
            Provider = "google",
            Description = "Widely available Gemini 2.0 Flash chat model for Vertex AI.",
            ModelType = "chat",
            InputModalities = new List<string> { "text", "image" },
            OutputModalities = new List<string> { "text" },
        },
        new ProviderModelDto
        {
            Id = "google/gemini-2.0-flash-lite-001",
            Name = "Gemini 2.0 Flash-Lite 001",
            Provider = "google",
            Description = "Lower-cost Gemini 2.0 Flash-Lite chat model for Vertex AI.",
            ModelType = "chat",
            InputModalities = new List<string> { "text", "image" },
            OutputModalities = new List<string> { "text" },
        },
        new ProviderModelDto
        {
            Id = "google/gemini-embedding-2-preview",
            Name = "Gemini Embedding 2 Preview",
            Provider = "google",
            Description = "Gemini text embedding model for Vertex AI. Availability may vary by region.",
            ModelType = "embeddings",
            InputModalities = new List<string> { "text" },
            OutputModalities = new List<string> { "embeddings" },
        },
    };

    private readonly Ixrovik.ITraceLog? _traceLog;

    public VertexAiProviderType(Ixrovik.ITraceLog? traceLog = null)
    {
        _traceLog = traceLog;
    }

    public string ProviderId => "vertex";
    public string DisplayName => "Google Vertex AI";
    /// <summary>
    /// Contains a project placeholder. Unless it is replaced, the connection test probes that
    /// literal project name.
    /// </summary>
    public string DefaultBaseUrl => "https://global-aiplatform.googleapis.com/v1/projects/YOUR_PROJECT_ID/locations/global/endpoints/openapi";
    public bool IsStaticCatalog => true;

    public bool CanHandle(AiProviderConfig provider)
    {
        if (provider == null) return false;
        // Matching is a plain case-insensitive comparison of ProviderType with 'vertex'. A null or
        // empty type never matches.
        return !string.IsNullOrEmpty(provider.ProviderType) &&
               provider.ProviderType.Equals(ProviderId, StringComparison.OrdinalIgnoreCase);
    }

    public Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider)
    {
        // The provider argument is not used here, so even null returns the catalog. Sorting by
        // ModelType puts the four chat models before the embeddings model, and names order them
        // within each type.
        return Task.FromResult<IReadOnlyList<ProviderModelDto>>(
            KnownModels
                .Select(Clone)
                .OrderBy(m => m.ModelType)
                .ThenBy(m => m.Name)
                .ToList());
    }

    public async Task<ProviderConnectionProbeResult> TestConnectionAsync(AiProviderConfig provider)
    {
        if (provider == null) throw new ArgumentNullException(nameof(provider));

        // A null BaseUrl falls back to the default URL. A relative or malformed one ends the test
        // with Success false and no probe URL or status.
        if (!Uri.TryCreate(provider.BaseUrl ?? DefaultBaseUrl, UriKind.Absolute, out var baseUri))
        {
            return new ProviderConnectionProbeResult
            {
                Success = false,
                Message = $"API base URL '{provider.BaseUrl}' is not a valid absolute URL.",
            };
        }

        // Vertex inference paths embed the Google Cloud project and location. Extract them from a
        // managed base URL so the probe verifies access to that specific project.
        var match = ProjectLocationPattern.Match(baseUri.AbsolutePath);
        // Without a project segment there is nothing specific to probe, so the test stops before
        // any token request.
        if (!match.Success)
        {
            return new ProviderConnectionProbeResult
            {
                Success = false,
                Message = "API base URL must contain /projects/{project}/locations/{location} so the project can be verified.",
            };
        }

        // The captured values are URL-escaped when rebuilt into the probe path but shown unescaped
        // in messages.
        var project = match.Groups["project"].Value;
        var location = match.Groups["location"].Value;

        // No exception from the token request is caught here, so a failure to get a token
        // propagates out of this method rather than becoming a failed probe result.
        var tokenProvider = new AiProviderAccessTokenProvider(
            provider.ApiKey,
            provider.ClientId,
            provider.ClientSecret,
            provider.AuthUrl,
            provider.Scope,
            _traceLog);

        var accessToken = await tokenProvider.GetAccessTokenAsync();

        // A metadata listing on the resolved project/location endpoint is a cheap credential probe.
        var probeUrl = $"{baseUri.Scheme}://{baseUri.Authority}" +
                       $"/v1/projects/{Uri.EscapeDataString(project)}/locations/{Uri.EscapeDataString(location)}/models?pageSize=1";

        var response = await ConnectionProbeHttp.GetAsync(probeUrl,
            request => request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessToken}"));

        // Success and the status code come straight from the probe response, and the probe URL is
        // reported in every outcome after this point.
        var result = new ProviderConnectionProbeResult
        {
            ProbeUrl = probeUrl,
            HttpStatusCode = response.StatusCode,
            Success = response.IsSuccess,
        };

        if (response.IsSuccess)
        {
            result.Message =
                $"Connected to Vertex AI project '{project}' in location '{location}'.";
            return result;
        }

        var errorMessage = ConnectionProbeHttp.ExtractErrorMessage(response.Body);
        // Statuses 401, 403 and 404 get a specific explanation naming the project or location. Any
        // other status names the code and the probe URL.
        result.Message = response.StatusCode switch
        {
            401 => "Vertex AI rejected the access token (HTTP 401).",
            403 => $"The access token was accepted but access to project '{project}' was denied (HTTP 403).",
            404 => $"Vertex AI could not find project '{project}' or location '{location}' (HTTP 404).",
            _ => $"Vertex AI returned HTTP {response.StatusCode} for {probeUrl}.",
        };

        // Any error text extracted from the response body is appended after the status
        // explanation.
        if (!string.IsNullOrWhiteSpace(errorMessage))
            result.Message += $" {errorMessage}";

        return result;
    }


    /// <summary>
    /// Makes a deep copy: the modality lists and the Pricing object are rebuilt, so callers cannot
    /// change the shared catalog. A null Pricing stays null.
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
                OutputImageTokenCostPerMillion = model.Pricing.OutputImageTokenCostPerMillion,
            },
        };
    }
}

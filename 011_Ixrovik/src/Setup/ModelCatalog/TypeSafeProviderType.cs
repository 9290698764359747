/*
 * Registers the TypeSafe decision service as an AI provider with a fixed one-model catalog and a
 * connection test. Listing returns copies of that catalog without any network call. The connection
 * test builds an evaluation request for the catalog's model with one probe candidate and sends it
 * through a client from the overridable CreateClient. It reports success only when the reply
 * parses as a relevance answer set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Search;

namespace Ixrovik.Setup.ModelCatalog;

/// <summary>
/// TypeSafe System One decision service. Unlike inference providers it does not run chat or embed
/// models. Its single decision model is the AI search document-validation model.
/// </summary>
public class TypeSafeProviderType : IAiProviderType, IAiProviderConnectionTester
{
    /// <summary>
    /// The first entry's Id is the model named in connection-test requests, so reordering this list
    /// changes what the probe asks for.
    /// </summary>
    private static readonly IReadOnlyList<ProviderModelDto> KnownModels = new List<ProviderModelDto>
    {
        new ProviderModelDto
        {
            Id = "jev-latest",
            Name = "Jev (latest)",
            Provider = "typesafe",
            Description = "TypeSafe System One decision model. Installs as a decision model: select it as the AI search validation model; it answers yes/no relevance questions with probabilities and does not support chat.",
            ModelType = "decision",
            InputModalities = new List<string> { "text" },
            OutputModalities = new List<string> { "text" },
        },
    };

    private readonly ITraceLog? _traceLog;

    public TypeSafeProviderType(ITraceLog? traceLog = null)
    {
        _traceLog = traceLog;
    }

    public string ProviderId => "typesafe";
    public string DisplayName => "TypeSafe";
    public string DefaultBaseUrl => "https://api.typesafe.ai/v1";

    /// <summary>The decision model is known statically; no <c>/models</c> endpoint is consulted.</summary>
    public bool IsStaticCatalog => true;

    public bool CanHandle(AiProviderConfig provider)
    {
        if (provider == null) return false;
        // Recognition is delegated to the search-validation helper, so that helper, not
        // ProviderId, decides which provider types count as TypeSafe.
        return TypeSafeSearchValidation.IsTypeSafeProvider(provider.ProviderType);
    }

    public Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider)
    {
        if (provider == null) throw new ArgumentNullException(nameof(provider));

        // The static decision model is returned directly. Clone so a caller cannot
        // mutate the shared catalog.
        return Task.FromResult<IReadOnlyList<ProviderModelDto>>(KnownModels.Select(Clone).ToList());
    }

    /// <summary>
    /// Probes the evaluation endpoint with the configured API key. A well-formed answer set proves
    /// the key is accepted.
    /// </summary>
    public async Task<ProviderConnectionProbeResult> TestConnectionAsync(AiProviderConfig provider)
    {
        if (provider == null) throw new ArgumentNullException(nameof(provider));

        // The probe URL is resolved before the key check, so it is reported even when the test
        // stops early for a missing key.
        var probeUrl = TypeSafeSystemOneClient.ResolveEndpointUrl(provider.BaseUrl);
        var result = new ProviderConnectionProbeResult { ProbeUrl = probeUrl };

        if (string.IsNullOrWhiteSpace(provider.ApiKey))
        {
            result.Message = "TypeSafe requires an API key (OAuth client credentials are not supported).";
            return result;
        }

        var client = CreateClient(provider);
        var payload = TypeSafeSearchValidationJson.BuildRequestPayload(
            KnownModels[0].Id,
            "connection test",
            new[]
            {
                new AiSearchValidationCandidate
                {
                    Id = "probe",
                    Name = "Connection test",
                    Text = "A short probe used to verify the TypeSafe API key.",
                },
            });

        var response = await client.EvaluateAsync(payload).ConfigureAwait(false);
        // A status code of 0 is reported as no HTTP status rather than as a code.
        result.HttpStatusCode = response.StatusCode != 0 ? response.StatusCode : null;

        // Failures surface the client's error text unchanged, with Success left false.
        if (!response.IsSuccess)
        {
            result.Message = response.Error;
            return result;
        }

        // A successful reply alone is not enough. The body must also parse as a relevance answer
        // set before the key counts as accepted.
        if (!TypeSafeSearchValidationJson.TryParseRelevance(response.Content, out var parsed))
        {
            result.Message = "TypeSafe answered, but the response could not be parsed as a System One answer set.";
            return result;
        }

        result.Success = true;
        // The model count is the static catalog size (one), not anything returned by the service.
        result.ModelCount = KnownModels.Count;
        // The model name from the parsed reply is appended when present; otherwise a plain
        // connected message is used.
        result.Message = string.IsNullOrWhiteSpace(parsed!.Model)
            ? "Connected to TypeSafe."
            : $"Connected to TypeSafe (model {parsed.Model}).";

        return result;
    }

    /// <summary>
    /// Overridable so tests can substitute a stub client without performing real HTTP calls.
    /// </summary>
    protected virtual TypeSafeSystemOneClient CreateClient(AiProviderConfig provider)
    {
        // Passes the configured key and base URL together with the trace log given to this
        // provider type.
        return new TypeSafeSystemOneClient(
            provider.ApiKey,
            provider.BaseUrl,
            _traceLog,
            "TypeSafe");
    }

    /// <summary>
    /// Copies the modality lists into new lists, turning null into empty. The same Pricing instance
    /// is assigned rather than copied.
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
            InputModalities = (model.InputModalities ?? new List<string>()).ToList(),
            OutputModalities = (model.OutputModalities ?? new List<string>()).ToList(),
            Pricing = model.Pricing,
        };
    }
}

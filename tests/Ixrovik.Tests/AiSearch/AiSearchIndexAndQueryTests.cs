using System.Data.SqlClient;
using Ixrovik.AiSearch;
using Ixrovik.AiSearch.Providers;
using Ixrovik.DependencyInjection;
using Ixrovik.Server.Host;
using Ixrovik.Settings;
using Ixrovik.Settings.Sql;
using Ixrovik.Tests.LlmClients;
using Ixrovik.Tests.Sql;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixrovik.Tests.AiSearch;

/// <summary>
/// The AI search job below its licensed endpoints: staged texts are embedded by the queue processor through the
/// configured OpenAI-compatible provider (the local stand-in, whose vectors are hashed bags of words), and a query is
/// embedded and ranked against the stored vectors by the search service.
/// </summary>
[Collection("Sql")]
public sealed class AiSearchIndexAndQueryTests : IClassFixture<LlmApiFixture>
{
	private readonly SqlDatabaseFixture _db;
	private readonly LlmApiFixture _llm;

	public AiSearchIndexAndQueryTests(SqlDatabaseFixture db, LlmApiFixture llm)
	{
		_db = db;
		_llm = llm;
	}

	[Fact]
	public async Task StagedContentIsEmbeddedAndTheQueryRanksTheMatchingItemFirst()
	{
		var log = new SqlDatabaseFixture.TraceLog();
		var backend = new SqlSettingsBackend(new SqlSettingsDocumentStore(_db.ConnectionString), new SettingsDefaultsProvider());
		var provider = new AiProviderConfig { Name = "Local", ProviderType = "openai", ApiKey = "local-key", ApiBaseUrl = _llm.Origin + "/v1" };
		backend.Create(provider);
		var model = new AiModelConfig { Key = "local-embed", ModelName = "local-embed", Kind = AiModelKind.Embeddings, ProviderId = provider.Id };
		backend.Create(model);
		((ISearchSettingsStore)backend).Update(new SearchSettingsPatch { EmbeddingsModelId = PatchValue<SettingsId?>.Of(model.Id) });
		var settings = new IxrovikSettings(backend, backend, backend, backend, backend, backend, backend, backend, backend, null, backend);

		var repository = new EmbeddingRepository(log, () => new SqlConnection(_db.ConnectionString));
		var resolver = new EmbeddingGenerationResolver(repository, settings, log);
		var factory = new EmbeddingProviderFactory(new IEmbeddingProvider[]
		{
			new OpenAiEmbeddingProvider(log), new OpenRouterEmbeddingProvider(log), new NovitaEmbeddingProvider(log),
			new GenericEmbeddingProvider(log), new AzureOpenAiEmbeddingProvider(log),
		}, log);
		var noExclusions = Array.Empty<IEmbeddingStoreExclusion>();

		// A rebuild snapshots the current settings into a new generation and stages one text per item into it.
		string store = "web-" + Guid.NewGuid().ToString("N")[..8];
		string rebuild = "rebuild-" + Guid.NewGuid().ToString("N")[..8];
		int generationId = await repository.CreateGenerationAsync(resolver.SnapshotCurrentSettings(rebuild));
		Guid finance = Guid.NewGuid(), garden = Guid.NewGuid(), hiking = Guid.NewGuid();
		var texts = new Dictionary<Guid, string>
		{
			[finance] = "Quarterly report: revenue, profit and tax figures for the finance team",
			[garden] = "Spring garden guide: planting tulips and roses in fresh soil",
			[hiking] = "Mountain hiking trails with camping spots and a weather forecast",
		};
		foreach (var (itemId, text) in texts)
		{
			await repository.StageEmbeddingRequestAsync(new StagedEmbeddingRequest
			{
				RebuildId = rebuild, Store = store, ItemId = itemId, Language = "en", TextContent = text, GenerationId = generationId,
			});
		}

		// The processor reports its progress to the administrators' sessions through the host's container.
		var locator = ServiceLocator.ServiceProvider;
		ServiceLocator.ServiceProvider = new ServiceCollection().AddSingleton<ITraceLog>(log).BuildServiceProvider();
		var processor = new EmbeddingQueueProcessor(repository, settings, factory, log, null, resolver, new UnavailableMediaEditor(), noExclusions);
		processor.Start();
		try
		{
			var deadline = DateTime.UtcNow.AddSeconds(60);
			while (await repository.GetIndexedItemCountAsync(generationId) < texts.Count && DateTime.UtcNow < deadline)
				await Task.Delay(200);
		}
		finally
		{
			await processor.StopAsync();
			ServiceLocator.ServiceProvider = locator;
		}
		var status = await processor.GetStatusAsync();
		Assert.True(texts.Count == await repository.GetIndexedItemCountAsync(generationId), status.Status + " " + string.Join("; ", status.RecentErrors));
		// Activation seeds the generation's clusters from its own vectors before it switches over.
		await repository.PopulateCentroidsAsync(1024, generationId);
		await repository.ReassignAllClusterIdsAsync(2000, null, generationId);
		await repository.ActivateGenerationAsync(generationId);

		// The query side as the AI search provider runs it: the active generation's provider and model embed the
		// lower-cased query behind the generation's query prefix, and the search service ranks the store's vectors.
		var config = await resolver.ResolveAsync(await repository.GetActiveGenerationAsync());
		Assert.Equal(generationId, config.GenerationId);
		float[] query;
		using (var client = factory.GetProvider(config.ProviderItem).CreateClient(config.ProviderItem))
			query = await client.CreateEmbeddingAsync((config.QueryPrefix ?? string.Empty) + "Which ROSES and tulips suit a spring garden?".ToLowerInvariant(), config.ModelName, config.Dimensions);
		var hits = await new EmbeddingSearchService(repository, log, noExclusions).QueryAsync(store, query, null, null, null, 50, 6, 8, config.GenerationId);

		// The stand-in's vectors count words, so the scores are the shared words over the texts' lengths: the garden
		// text shares five of the query's eight words, the hiking text "and" and "a", the report only "and".
		Assert.Equal(new[] { garden, hiking, finance }, hits.Select(hit => hit.ItemId));
		Assert.All(hits, hit => Assert.Equal(store, hit.Store));
		Assert.Equal(5 / Math.Sqrt(8 * 10), hits[0].Score, 2);
		Assert.Equal(1 / Math.Sqrt(8 * 11), hits[2].Score, 2);
	}
}

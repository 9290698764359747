/*
 * Integration tests that send chat and embedding requests to the local LLM API fixture, with
 * providers and models stored in the SQL settings. The constructor replaces the static
 * ServiceLocator.ServiceProvider with one holding a CachedAiProviderStore over those settings, and
 * Dispose puts the previous provider back. ChatGptApiClient.Create looks up the provider's base
 * URL and key through that locator. Model stores a provider and a chat model and resolves the
 * model by id, then each test checks replies, token counts, tool calls, client-credential auth and
 * embeddings. Every test in the "Sql" collection shares the database fixture, and xUnit runs them
 * one at a time.
 */
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.AiSearch.Providers;
using Ixrovik.DependencyInjection;
using Ixrovik.Settings;
using Ixrovik.Settings.Caching;
using Ixrovik.Settings.Sql;
using Ixrovik.Tests.Sql;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixrovik.Tests.LlmClients;

/// <summary>
/// The chat client as the agent runner and the AI services make it: a provider and a model stored
/// in the SQL settings, the model resolved by id, <see cref="ChatGptApiClient.Create"/> finding the
/// provider's base URL and key through the service locator, and the reply read from the LLM stand-in.
/// </summary>
[Collection("Sql")]
public sealed class ProviderChatTests : IClassFixture<LlmApiFixture>, IDisposable
{
	/// <summary>
	/// Field initializers run before the constructor body, so this captures the provider that is in
	/// place before the constructor replaces it.
	/// </summary>
	private readonly IServiceProvider _previous = ServiceLocator.ServiceProvider;
	private readonly SqlSettingsBackend _settings;
	private readonly LlmApiFixture _api;
	private readonly SqlDatabaseFixture.TraceLog _log = new();

	public ProviderChatTests(SqlDatabaseFixture db, LlmApiFixture api)
	{
		_api = api;
		_settings = new SqlSettingsBackend(new SqlSettingsDocumentStore(db.ConnectionString), new SettingsDefaultsProvider());
		// The locator is static, so the replacement affects the whole process until Dispose
		// restores it.
		ServiceLocator.ServiceProvider = new ServiceCollection()
			.AddSingleton<IAiProviderStore>(new CachedAiProviderStore(_settings))
			.BuildServiceProvider();
	}

	public void Dispose() => ServiceLocator.ServiceProvider = _previous;

	[Theory]
	[InlineData("openai")]
	[InlineData("anthropic")]
	public async Task StreamedAndPlainRepliesAreRead(string providerType)
	{
		// Each provider type is tested with an API key.
		var model = Model(new AiProviderConfig { ProviderType = providerType, ApiKey = "sk-local" });
		var client = ChatGptApiClient.Create(model, _log)!;
		var messages = new List<ChatMessage>
		{
			new() { Role = "system", Content = "You answer briefly." },
			new() { Role = "user", Content = "Name the capital of France." }
		};
		var partials = new List<string>();

		// The first call leaves stream at its default and collects each partial reply through the
		// callback; the second sets stream to false.
		var streamed = await client.GetResponse(model, messages, callback: r => { partials.Add(r.Content); return Task.CompletedTask; });
		var plain = await client.GetResponse(model, messages, stream: false);

		Assert.Null(streamed.Error);
		// The fixture answers with "You asked: " followed by the user's last message.
		Assert.Equal("You asked: Name the capital of France.", streamed.Content);
		Assert.Equal("stop", streamed.FinishReason);
		Assert.True(streamed.NumInputTokens > 0);
		Assert.Equal(9, streamed.NumOutputTokens);
		// A partial reply that holds only the start of the text shows that the answer arrived in
		// pieces.
		Assert.Contains("You asked: Name ", partials);
		Assert.Null(plain.Error);
		Assert.Equal(streamed.Content, plain.Content);
		// The streamed and plain answers report the same content and the same input token count.
		Assert.Equal(streamed.NumInputTokens, plain.NumInputTokens);
	}

	[Theory]
	[InlineData("openai")]
	[InlineData("anthropic")]
	public async Task ToolCallIsReadAndItsResultGoesBack(string providerType)
	{
		var model = Model(new AiProviderConfig { ProviderType = providerType, ApiKey = "sk-local" });
		var client = ChatGptApiClient.Create(model, _log)!;
		var tools = new List<GptFunction>
		{
			new()
			{
				name = "read_item",
				description = "Reads one content item.",
				parameters = new GptFunctionParameters
				{
					properties = new() { ["path"] = new GptFunctionParameter { type = "string" } },
					required = ["path"]
				}
			}
		};
		// The message asks the fixture to call read_item with the given JSON arguments.
		var messages = new List<ChatMessage> { new() { Role = "user", Content = "call read_item {\"path\":\"/home\"}" } };

		var call = await client.GetResponse(model, messages, tools);
		var toolCall = Assert.Single(call.ToolCalls);
		// The assistant turn with its tool calls goes first, then the tool result carrying the
		// call's id, so the result can be paired with its call.
		messages.Add(new ChatMessage { Role = "assistant", Content = call.Content, tool_calls = call.ToolCalls });
		messages.Add(new ChatMessage { Role = "tool", tool_call_id = toolCall.Id, Content = "Home page" });
		// The second call returns no tool calls and an answer that repeats the tool result.
		var answer = await client.GetResponse(model, messages, tools, stream: false);

		Assert.Equal("tool_calls", call.FinishReason);
		Assert.Equal("read_item", toolCall.Function.Name);
		Assert.Equal("{\"path\":\"/home\"}", toolCall.Function.Arguments);
		Assert.Null(answer.ToolCalls);
		Assert.Equal("The tool read_item returned: Home page", answer.Content);
	}

	[Fact]
	public async Task ClientCredentialsFetchTheTokenFromTheAuthUrl()
	{
		// No API key is set, so the client must get a token from AuthUrl using the client id,
		// secret and scope.
		var model = Model(new AiProviderConfig
		{
			ProviderType = "openai",
			ClientId = "ixrovik",
			ClientSecret = "secret",
			AuthUrl = _api.Origin + "/oauth/token",
			Scope = "chat"
		});

		var reply = await ChatGptApiClient.Create(model, _log)!.GetResponse(model, [new ChatMessage { Role = "user", Content = "Hello" }]);

		Assert.Null(reply.Error);
		Assert.Equal("You asked: Hello", reply.Content);
	}

	[Fact]
	public async Task StreamedTextKeepsDataColonInsideTheReply()
	{
		var model = Model(new AiProviderConfig { ProviderType = "openai", ApiKey = "sk-local" });

		// The text contains "data:", which must stay inside the reply and not be read as the start
		// of a new stream field.
		var reply = await ChatGptApiClient.Create(model, _log)!.GetResponse(model, [new ChatMessage { Role = "user", Content = "Parse data: 42" }]);

		Assert.Equal("You asked: Parse data: 42", reply.Content);
	}

	[Fact]
	public async Task EmbeddingsComeBackOnePerInputInInputOrder()
	{
		// Reads back the stored provider config by the id that Provider returned.
		var provider = _settings.Get(Provider(new AiProviderConfig { ProviderType = "openai", ApiKey = "sk-local" }));
		// Given two embedding providers, the factory picks OpenAiEmbeddingClient for an "openai"
		// provider, as asserted below.
		var factory = new EmbeddingProviderFactory([new OpenAiEmbeddingProvider(_log), new GenericEmbeddingProvider(_log)], _log);
		using var client = factory.CreateClient(provider);

		var vectors = await client.CreateEmbeddingsBatchAsync(["red apple pie", "red apple", "stock market"], "local-embed", 64);
		var single = await client.CreateEmbeddingAsync("red apple", "local-embed", 64);

		Assert.IsType<OpenAiEmbeddingClient>(client);
		Assert.All(vectors, v => Assert.Equal(64, v.Length));
		// The single embedding equals the batch's second vector, which shows the vectors come back
		// one per input, in input order.
		Assert.Equal(single, vectors[1]);
		Assert.NotEqual(vectors[0], vectors[2]);
	}

	/// <summary>A provider pointing at the stand-in, stored in the settings.</summary>
	private SettingsId Provider(AiProviderConfig provider)
	{
		provider.Name = "Local " + provider.ProviderType;
		// Every provider points at the fixture's "/v1" base URL.
		provider.ApiBaseUrl = _api.Origin + "/v1";
		return _settings.Create(provider);
	}

	/// <summary>A chat model on a stored provider, resolved by id as the program does.</summary>
	private AiModel Model(AiProviderConfig provider)
	{
		var providerId = Provider(provider);
		// The random eight-character suffix gives each stored model its own key.
		var modelId = ((IAiModelStore)_settings).Create(new AiModelConfig
		{
			Key = "local-chat-" + Guid.NewGuid().ToString("N")[..8],
			ModelName = "local-chat",
			Kind = AiModelKind.Chat,
			ProviderId = providerId
		});
		// The model is resolved by its stored id instead of being built directly.
		return new AiModelResolver(_settings, _settings).GetModel(modelId.Value);
	}
}

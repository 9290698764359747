/*
 * Exercises HTTP clients and tool rules against local endpoints and fixed inputs. OneAnswerServer
 * answers one real request on a loopback port and records its path, Authorization header and body.
 * Recorder captures an outgoing URI without any network. The other tests check parsing and mapping
 * rules: image aspect ratios, Clarity project ids, descendant group counts, the identity agent
 * tools run as, and validation severities.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Analytics.Clarity;
using Ixrovik.Hosting;
using Ixrovik.Search;
using Ixrovik.Validation;
using Ixrovik.Tests.Sql;
using Xunit;

namespace Ixrovik.Tests.Ai;

public class AiClientAndToolRuleTests
{
    /// <summary>One HTTP answer on a local port; records the request it got.</summary>
    private sealed class OneAnswerServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Task _serving;

        public OneAnswerServer(int status, string body)
        {
            Port = FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            // Serves exactly one request on a background task; the recorded properties are set
            // before the response is closed, so they are filled once the client's call has
            // returned.
            _serving = Task.Run(async () =>
            {
                var context = await _listener.GetContextAsync();
                Path = context.Request.Url!.AbsolutePath;
                Authorization = context.Request.Headers["Authorization"];
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    Body = await reader.ReadToEndAsync();
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            });
        }

        public int Port { get; }
        public string Path { get; private set; }
        public string Authorization { get; private set; }
        public string Body { get; private set; }

        public void Dispose()
        {
            // Closing the listener ends a GetContextAsync still waiting for a request; the fault
            // this raises is swallowed, and the wait is limited to one second.
            _listener.Close();
            try { _serving.Wait(1000); } catch (AggregateException) { }
        }
    }

    /// <summary>
    /// Host settings that answer only the one named setting and give null for every other; bool and
    /// int settings always return the caller's default.
    /// </summary>
    private sealed class Settings(string name, string value) : IHostSettings
    {
        public string InstanceName => "test";
        public string DataFolder => System.IO.Path.GetTempPath();
        public string GetSetting(string settingName) => settingName == name ? value : null;
        public bool GetBoolSetting(string settingName, bool defaultValue) => defaultValue;
        public int GetIntSetting(string settingName, int defaultValue) => defaultValue;
        public string GetConnectionString(string connectionName) => null;
    }

    /// <summary>
    /// Answers every request with 200 and the body "[]" and keeps the last request URI.
    /// </summary>
    private sealed class Recorder : HttpMessageHandler
    {
        public Uri Uri { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Uri = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("[]") });
        }
    }

    private static int FreePort()
    {
        // Binding port 0 makes the OS choose a free port, which is read back and released for the
        // caller to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task SystemOneEvaluationPostsThePayloadWithTheKeyAndItsAnswerParses()
    {
        // The canned answer scores candidate "a" at 0.8.
        using var server = new OneAnswerServer(200, """{"model":"jev-latest","answers":{"a":{"type":"noul","noul":0.8}},"usage":{"input_tokens":12}}""");
        var payload = TypeSafeSearchValidationJson.BuildRequestPayload(null, "news", new[] { new AiSearchValidationCandidate { Id = "a", Name = "News" } });

        // The base URL ends in "/v1/", and the request arrives at "/v1/evaluate" with no doubled
        // slash.
        var response = await new TypeSafeSystemOneClient("key-1", $"http://127.0.0.1:{server.Port}/v1/", new SqlDatabaseFixture.TraceLog(), "TypeSafe").EvaluateAsync(payload);

        Assert.True(response.IsSuccess);
        // The key goes out as a Bearer token, and the body is the payload exactly as built.
        Assert.Equal(("/v1/evaluate", "Bearer key-1", payload), (server.Path, server.Authorization, server.Body));
        Assert.True(TypeSafeSearchValidationJson.TryParseRelevance(response.Content, out var relevance));
        Assert.Equal(0.8, relevance.Scores["a"]);
    }

    [Fact]
    public async Task SystemOneRefusalsAndUnreachableServicesComeBackAsUnsuccessfulAnswers()
    {
        using (var server = new OneAnswerServer(401, "no"))
        {
            // The last constructor argument is the provider's name as used in errors, as
            // "OpenRouter answered 401" shows.
            var refused = await new TypeSafeSystemOneClient("bad", $"http://127.0.0.1:{server.Port}", new SqlDatabaseFixture.TraceLog(), "OpenRouter").EvaluateAsync("{}");
            Assert.Equal((false, 401), (refused.IsSuccess, refused.StatusCode));
            Assert.Contains("OpenRouter answered 401", refused.Error);
        }

        // A freshly released port has no listener, so the call fails to connect and reports status
        // 0 with an error text instead of throwing.
        var unreachable = await new TypeSafeSystemOneClient("key", $"http://127.0.0.1:{FreePort()}", new SqlDatabaseFixture.TraceLog(), "TypeSafe").EvaluateAsync("{}");
        Assert.Equal((false, 0), (unreachable.IsSuccess, unreachable.StatusCode));
        Assert.False(string.IsNullOrEmpty(unreachable.Error));
        // A blank endpoint falls back to the default base URL with "/evaluate" added.
        Assert.Equal(TypeSafeSearchValidation.DefaultBaseUrl + "/evaluate", TypeSafeSystemOneClient.ResolveEndpointUrl("  "));
    }

    /// <summary>
    /// "1536x1024" reduces to 3:2 by their common factor 512, the upper-case "X" is also read, a
    /// ratio passes through unchanged, and "auto" or no size asks for no ratio.
    /// </summary>
    [Theory]
    [InlineData("1536x1024", "3:2")]
    [InlineData("1024X1024", "1:1")]
    [InlineData("16:9", "16:9")]
    [InlineData("auto", null)]
    [InlineData(null, null)]
    public void OpenRouterImagesAskForTheAspectRatioOfTheRequestedSize(string size, string ratio)
    {
        Assert.Equal(ratio, OpenRouterImageClient.AspectRatioOf(size));
    }

    [Fact]
    public async Task TheClarityExportGoesToTheConfiguredAddress()
    {
        // HostSettings.Current is global, so it is swapped for this test and restored in the
        // finally block even when an assertion fails.
        var previous = HostSettings.Current;
        HostSettings.Current = new Settings("Ixrovik.Analytics.ClarityExportUrl", "http://127.0.0.1:9/clarity/export");
        try
        {
            var recorder = new Recorder();
            await new ClarityClient(new HttpClient(recorder)).ExportByUrlAsync("tok", 2, CancellationToken.None);
            // The configured address is used as given, with the day count and the URL dimension
            // added as query parameters.
            Assert.Equal("http://127.0.0.1:9/clarity/export?numOfDays=2&dimension1=URL", recorder.Uri.ToString());
        }
        finally
        {
            HostSettings.Current = previous;
        }

        // Ten letters and digits pass; a hyphen or a length of 33 is refused.
        Assert.True(ClarityClient.IsValidProjectId("ab12cd34ef"));
        Assert.False(ClarityClient.IsValidProjectId("ab-12"));
        Assert.False(ClarityClient.IsValidProjectId(new string('a', 33)));
    }

    [Fact]
    public void DescendantGroupsCountEachLanguageAndListTheLargestFirst()
    {
        // Four items: the first counts under both "en" and "de", "EN" adds a second "en", one is
        // "fr", and one has no language.
        var items = new[]
        {
            new DescendantGroupFacts { TypeKey = "page", Languages = new[] { "en", "de" } },
            new DescendantGroupFacts { TypeKey = "page", Languages = new[] { "EN" } },
            new DescendantGroupFacts { TypeKey = "page", Languages = new[] { "fr" } },
            new DescendantGroupFacts { TypeKey = "page", Languages = Array.Empty<string>() },
        };

        // Grouping is by language, with at most 2 groups listed.
        var summary = DescendantGroupSummary.Build(items, new[] { DescendantGroupSummary.Language }, 2);

        // The four groups are en 2, de 1, fr 1 and the one without language; en and de are listed,
        // and the remaining 2 groups with 2 items between them are summed as other.
        Assert.Equal((4, 4, 2, 2), (summary.TotalItems, summary.GroupCount, summary.OtherGroupCount, summary.OtherCount));
        Assert.Equal(("en", 2), ((string)summary.Groups[0]["language"], (int)summary.Groups[0]["count"]));
        Assert.Equal("de", (string)summary.Groups[1]["language"]);
    }

    [Fact]
    public void AgentToolsRunAsTheImpersonatedUserThenTheRequesterThenTheAgentThenTheSession()
    {
        // An impersonated user wins over every other identity, and is trimmed.
        Assert.Equal("imp", ExecutionIdentityResolver.ResolveAgentToolExecutionIdentity(" imp ", "req", "agent", "Agent", "sess", "Session").UserId);

        // With no impersonation the requester is used, and since it matches the session user
        // "SESS" regardless of case, the session's display name comes with it.
        var requester = ExecutionIdentityResolver.ResolveAgentToolExecutionIdentity(null, "sess", "agent", "Agent", "SESS", "Session User");
        Assert.Equal(("sess", "Session User"), (requester.UserId, requester.UserDisplayName));

        // A blank requester falls through to the agent, and the missing agent display name falls
        // back to its id.
        var agent = ExecutionIdentityResolver.ResolveAgentToolExecutionIdentity(null, " ", "agent", null, "sess", "Session");
        Assert.Equal(("agent", "agent"), (agent.UserId, agent.UserDisplayName));

        Assert.Equal("sess", ExecutionIdentityResolver.ResolveAgentToolExecutionIdentity(null, null, null, null, "sess", null).UserId);
        // The feedback viewer is the first non-blank of the two values, trimmed; two blanks give
        // null.
        Assert.Equal("bob", ExecutionIdentityResolver.ResolveFeedbackViewerUserId("  ", " bob "));
        Assert.Null(ExecutionIdentityResolver.ResolveFeedbackViewerUserId(null, ""));
    }

    [Fact]
    public void ValidationLevelsFallIntoTheToolsSeverityBuckets()
    {
        // Fatal and Critical share the "critical" bucket, and each lower level moves down one
        // bucket.
        Assert.Equal(
            new[] { "critical", "critical", "high", "medium", "low" },
            new[] { ValidationLevel.Fatal, ValidationLevel.Critical, ValidationLevel.Error, ValidationLevel.Warning, ValidationLevel.Suggestion }
                .Select(ValidateItemsResponsePolicy.GoalSeverity));
        Assert.True(ValidateItemsResponsePolicy.TryParseLevel("Warning", out var level));
        Assert.Equal("warning", ValidateItemsResponsePolicy.LevelName(level));
        // A numeric string is refused as a level.
        Assert.False(ValidateItemsResponsePolicy.TryParseLevel("42", out _));
    }

    [Fact]
    public async Task AToolThatAddsItsParametersOneByOneDescribesThem()
    {
        // The function is built with a null first argument and asked for its parameters with null;
        // the result must still list "store".
        var parameters = await new SearchImagesFunction(null, new SqlDatabaseFixture.TraceLog()).GetParametersAsync(null);

        Assert.Contains("store", parameters.properties.Keys);
    }
}

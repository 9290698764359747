/*
 * Tests for ConnectorClient, using a handler that records each request and returns a scripted
 * answer. They cover the signature on a GET, the order in which a refusal is named (header first,
 * then body), and DeleteAsync telling a named "not found" refusal apart from any other. They also
 * check that a badly formed path is rejected before sending, and that MutateAsync reports whether
 * a failed request may still have arrived. Each test builds its client through Client, which uses
 * one endpoint and the unlimited pacer, so nothing waits for a turn.
 */
using System.Net;
using System.Text;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Xunit;

namespace Ixrovik.Tests.Kit;

public class ConnectorClientTests
{
    static readonly byte[] Key = Enumerable.Range(1, 32).Select(b => (byte)b).ToArray();

    /// <summary>
    /// Records each request before answering; if the answer function throws, the exception comes
    /// out of SendAsync as a transport failure.
    /// </summary>
    sealed class Answering(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Sent { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Sent.Add(request);
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// The relative path is joined to Root, so "status" becomes "/ixrovik/v1/status", as the
    /// signature test checks.
    /// </summary>
    static ConnectorClient Client(HttpMessageHandler handler) => new(
        new HttpClient(handler),
        new ConnectorEndpoint
        {
            BaseUri = new Uri("http://127.0.0.1:5080/"),
            Root = "/ixrovik/v1/",
            Scheme = new SignedRequestScheme("IXROVIK-TEST-SIG-1"),
            KeyId = "key-1",
            Key = Key,
            Installation = "install-1",
        },
        SlidingWindowPacer.Unlimited);

    /// <summary>
    /// Body and refusal header are both optional, so tests can build bodyless refusals as well as
    /// JSON answers.
    /// </summary>
    static HttpResponseMessage Answer(HttpStatusCode status, string? json, string? refusalHeader = null)
    {
        var answer = new HttpResponseMessage(status);
        if (json is not null) answer.Content = new StringContent(json, Encoding.UTF8, "application/json");
        if (refusalHeader is not null) answer.Headers.Add(ConnectorHeaders.Refusal, refusalHeader);
        return answer;
    }

    sealed record Status(string Name);

    [Fact]
    public async Task SentRequestCarriesAVerifyingSignature()
    {
        var handler = new Answering(_ => Answer(HttpStatusCode.OK, "{\"name\":\"ok\"}"));

        // Subject "editor" and query "a=1" are given here so that both must appear in the signed
        // fields rebuilt below.
        var status = await Client(handler).GetAsync<Status>("status", "editor", CancellationToken.None, "a=1");

        Assert.Equal("ok", status.Name);
        var sent = handler.Sent.Single();
        string Header(string name) => sent.Headers.GetValues(name).Single();
        // The request is rebuilt from what was sent: origin without a trailing slash, method,
        // path, query, and the timestamp and nonce headers. Content type and body are empty for a
        // GET. If it verifies under the same key, the client signed exactly these fields.
        var signed = new SignedRequest(new SignedRequestScheme("IXROVIK-TEST-SIG-1"), "key-1", "install-1", "http://127.0.0.1:5080",
            "GET", sent.RequestUri!.AbsolutePath, "a=1", long.Parse(Header(ConnectorHeaders.Timestamp)), Header(ConnectorHeaders.Nonce),
            "editor", "", "", Array.Empty<byte>());
        Assert.Equal("/ixrovik/v1/status", sent.RequestUri.AbsolutePath);
        Assert.True(RequestSigner.Verify(signed, Key, Header(ConnectorHeaders.Signature)));
    }

    /// <summary>
    /// Rows: a header refusal wins over the body's, the body's is used when there is no header, and
    /// a JSON array or non-JSON body gives an empty refusal name with no detail.
    /// </summary>
    [Theory]
    [InlineData("{\"refusal\":\"from-body\",\"detail\":\"why\"}", "from-header", "from-header", "why")]
    [InlineData("{\"refusal\":\"from-body\",\"detail\":\"why\"}", null, "from-body", "why")]
    [InlineData("[1,2]", null, "", null)]
    [InlineData("not json", null, "", null)]
    public async Task RefusalIsNamedByHeaderThenBody(string body, string? header, string refusal, string? detail)
    {
        var handler = new Answering(_ => Answer(HttpStatusCode.Conflict, body, header));

        var refused = await Assert.ThrowsAsync<ConnectorRefusedException>(
            () => Client(handler).GetAsync<Status>("status", null, CancellationToken.None));

        Assert.Equal(HttpStatusCode.Conflict, refused.Status);
        Assert.Equal(refusal, refused.Refusal);
        Assert.Equal(detail, refused.Detail);
    }

    [Fact]
    public async Task DeleteTellsGoneFromRefused()
    {
        // Requests ending in "/gone" get 404 named "not-found", and all others get 403 with the
        // key-scope refusal.
        var handler = new Answering(request => request.RequestUri!.AbsolutePath.EndsWith("/gone")
            ? Answer(HttpStatusCode.NotFound, null, "not-found")
            : Answer(HttpStatusCode.Forbidden, null, ConnectorRefusalNames.KeyScope));
        var client = Client(handler);

        // DeleteAsync returns false when the refusal matches the name passed in; any other refusal
        // is thrown.
        Assert.False(await client.DeleteAsync("subscriptions/gone", "not-found", CancellationToken.None));
        var refused = await Assert.ThrowsAsync<ConnectorRefusedException>(
            () => client.DeleteAsync("subscriptions/kept", "not-found", CancellationToken.None));
        // The key-scope refusal counts as a transport refusal according to IsTransport.
        Assert.True(ConnectorRefusalNames.IsTransport(refused.Refusal));
    }

    [Fact]
    public async Task PathOutOfNormalFormIsRefusedBeforeSending()
    {
        var handler = new Answering(_ => Answer(HttpStatusCode.OK, "{}"));

        // The ';' puts the path out of normal form, so it throws ArgumentException and the handler
        // records no request.
        await Assert.ThrowsAsync<ArgumentException>(() => Client(handler).GetAsync<Status>("items;v=1", null, CancellationToken.None));
        Assert.Empty(handler.Sent);
    }

    /// <summary>
    /// A connection error means the request never left, while a response that ended early means it
    /// may have reached the server.
    /// </summary>
    [Theory]
    [InlineData(HttpRequestError.ConnectionError, false)]
    [InlineData(HttpRequestError.ResponseEnded, true)]
    public async Task UnansweredMutationSaysWhetherItMayHaveArrived(HttpRequestError error, bool sent)
    {
        var handler = new Answering(_ => throw new HttpRequestException(error, "no answer"));

        // Each mutation carries its own version-7 Guid.
        var unanswered = await Assert.ThrowsAsync<ConnectorUnansweredException>(() => Client(handler)
            .MutateAsync<Status>("items", new { title = "Home" }, "editor", Guid.CreateVersion7(), CancellationToken.None));

        Assert.Equal(sent, unanswered.Sent);
    }
}

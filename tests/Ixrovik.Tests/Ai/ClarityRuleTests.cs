/*
 * Exercises the Clarity export client and the report built from an export. A stub message handler
 * captures the outgoing request and replays a fixed status and body. The tests check the request's
 * header and query, map the parsed export through ClarityReportBuilder.Build, and assert which URL
 * form, metrics and links the report picks. Refused or unparsable answers must surface as
 * ClarityApiException.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Analytics.Clarity;
using Xunit;

namespace Ixrovik.Tests.Ai;

public class ClarityRuleTests
{
    /// <summary>
    /// Traffic has two forms of the /news page with 40 and 120 sessions and one other path with
    /// 500, which must not win because its path differs. The other metrics have rows only for the
    /// 120-session form.
    /// </summary>
    private const string Export = """
        [
          {"metricName":"Traffic","information":[
            {"totalSessionCount":"40","totalBotSessionCount":"3","URL":"https://www.example.com/news?utm=x"},
            {"totalSessionCount":"120","totalBotSessionCount":"9","URL":"https://www.example.com/news/"},
            {"totalSessionCount":"500","URL":"https://www.example.com/other"}]},
          {"metricName":"ScrollDepth","information":[{"averageScrollDepth":61.234,"URL":"https://www.example.com/news/"}]},
          {"metricName":"EngagementTime","information":[{"totalTime":"95","activeTime":"41","URL":"https://www.example.com/news/"}]},
          {"metricName":"RageClickCount","information":[{"sessionsCount":"120","sessionsWithMetricPercentage":2.5,"subTotal":"7","URL":"https://www.example.com/news/"}]}
        ]
        """;

    /// <summary>
    /// Remembers the last request it was sent and answers every request with the given status and
    /// body.
    /// </summary>
    private sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage Request { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    [Fact]
    public async Task TheExportIsReadByUrlAndThePageIsReportedUnderItsBusiestUrlForm()
    {
        var handler = new Answer(HttpStatusCode.OK, Export);
        var export = await new ClarityClient(new HttpClient(handler)).ExportByUrlAsync("tok", 3, CancellationToken.None);

        Assert.Equal("Bearer tok", handler.Request.Headers.Authorization.ToString());
        Assert.Contains("numOfDays=3&dimension1=URL", handler.Request.RequestUri.Query);

        // The report picks "/news/" as the busiest form (120 sessions against 40) and counts the
        // query-string form as one other variant. It takes active time 41 rather than total 95 and
        // rounds scroll depth to two places.
        var report = ClarityReportBuilder.Build(export, "abc123", "www.example.com", new[] { "/news" }, "https://www.example.com/news");

        Assert.Equal("ok", report.Status);
        Assert.Equal("https://www.example.com/news/", report.Url);
        Assert.Equal(1, report.OtherUrlVariants);
        Assert.Equal(120, report.Sessions);
        Assert.Equal(9, report.BotSessions);
        Assert.Equal(61.23, report.AverageScrollDepthPercent);
        Assert.Equal(41, report.ActiveTimeSeconds);
        var rage = Assert.Single(report.Signals);
        Assert.Equal(("rage-clicks", 2.5, 120d, 7d), (rage.Key, rage.SessionsPercent, rage.Sessions, rage.Count));
        Assert.StartsWith("https://clarity.microsoft.com/projects/view/abc123/heatmaps?url=", report.HeatmapUrl);
    }

    [Fact]
    public void AnEmptyExportMeansNoTagAndAnUnseenPageOnlyGetsANote()
    {
        var empty = ClarityReportBuilder.Build(new ClarityExport(), "abc123", null, null, null);
        Assert.Equal("not-instrumented", empty.Status);
        Assert.Equal("https://clarity.microsoft.com/projects/view/abc123/impressions", empty.RecordingsUrl);

        // The only Traffic row is on another host, so the status stays ok. The page itself has no
        // sessions, and the report carries one note naming the two-day window.
        var export = new ClarityExport { Days = 2 };
        export.Metrics["Traffic"] = new() { Newtonsoft.Json.Linq.JObject.Parse("{\"totalSessionCount\":\"5\",\"URL\":\"https://other.example.com/news\"}") };
        var unseen = ClarityReportBuilder.Build(export, "abc123", "www.example.com", new[] { "/news" }, null);
        Assert.Equal("ok", unseen.Status);
        Assert.Null(unseen.Sessions);
        Assert.Contains("2 day(s)", unseen.Notes.Single());
    }

    /// <summary>
    /// A 200 with an HTML body fails just like a 401 and still reports its own status code.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "{\"message\":\"bad token\"}")]
    [InlineData(HttpStatusCode.OK, "<html>maintenance</html>")]
    public async Task ARefusedOrUnreadableAnswerIsAClarityApiError(HttpStatusCode status, string body)
    {
        var client = new ClarityClient(new HttpClient(new Answer(status, body)));
        var error = await Assert.ThrowsAsync<ClarityApiException>(() => client.ExportByUrlAsync("tok", 9, CancellationToken.None));
        Assert.Equal((int)status, error.StatusCode);
    }
}

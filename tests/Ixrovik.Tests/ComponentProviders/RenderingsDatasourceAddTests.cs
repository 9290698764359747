using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Extensions.Layout;
using Xunit;

namespace Ixrovik.Tests.ComponentProviders;

public class RenderingsDatasourceAddTests
{
    private const string Store = "master";
    private static readonly Guid PageId = Guid.NewGuid();

    private sealed class Layouts : ILayoutReader
    {
        public LayoutDocument GetLayout(string storeId, Guid itemId, string language, int? version, LayoutKind kind) => new LayoutDocument();
        public Guid? GetDefaultDeviceId(string storeId) => null;
    }

    internal sealed class QuietLog : ITraceLog
    {
        public void Info<T>(string message) { }
        public void Info(string message) { }
        public void Error<T>(string message) { }
        public void Error(string message) { }
        public void Error<T>(Exception exception) { }
        public void Error(Exception exception) { }
        public void Error<T>(string message, Exception exception) { }
        public void Error(string message, Exception exception) { }
        public void Warn<T>(string message) { }
        public void Warn<T>(string message, Exception exception) { }
        public void Warn(string message) { }
        public void Warn(string message, Exception exception) { }
        public void Debug<T>(string message) { }
        public void IfTracing<T>(Action<ITraceLogger> action) { }
    }

    internal sealed class Payloads : ILayoutPayloadExtension
    {
        public RenderingLayout ReadRendering(string payload, RenderingLayout inherited = null) => throw new NotSupportedException();
        public string CaptureRendering(RenderingLayout rendering) => throw new NotSupportedException();
        public PersonalizationRuleSet ReadRules(string payload) => throw new NotSupportedException();
        public PersonalizationRuleSet ReadRulesJson(string payload) => throw new NotSupportedException();
        public string WriteRules(PersonalizationRuleSet rules) => throw new NotSupportedException();
        public IReadOnlyDictionary<string, string> ReadParameters(string payload) => throw new NotSupportedException();
        public string WriteParameters(IReadOnlyDictionary<string, string> parameters) => throw new NotSupportedException();
        public string WriteLayout(LayoutDocument document) => throw new NotSupportedException();
        public Task<LayoutDocumentView> DocumentViewAsync(ContentRef page, ActingSubject person, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    private static RenderingsComponentProvider Provider() => new RenderingsComponentProvider(
        new ContentItemDescriptor(PageId, "Home", "Home", "/home", Store, "en", 1, Guid.NewGuid(), "Page", Guid.NewGuid(), false),
        new Layouts(), new QuietLog(), layoutPayloads: new Payloads());

    private static ContentEditCoordinate Coordinate(Guid itemId) => new ContentEditCoordinate(new ContentItemAddress(Store, itemId), "en", 1);

    [Fact]
    public async Task Compound_add_is_refused_before_effects_when_the_store_has_no_compound_create_writer()
    {
        var datasource = new ComponentDatasourceCreateParticipant(
            new ContentTemplateRootCreateRequest(Coordinate(Guid.NewGuid()), Guid.NewGuid(), Guid.NewGuid(), "Hero"), "parent-rev");
        var request = new ComponentDatasourceAddRequest(Coordinate(PageId), LayoutKind.Final, "page-rev", Guid.NewGuid(), null, "main", 0, datasource);

        var outcome = await Provider().AddComponentAndCreateDatasourceAsync(request);

        Assert.Equal(ComponentDatasourceAddOutcomeKind.RefusedBeforeEffects, outcome.Kind);
        Assert.Equal(ContentOperationRefusalReason.ProviderUnsupported, outcome.Refusal.Reason);
    }

    [Fact]
    public async Task Intent_for_another_page_is_refused()
    {
        var request = new ComponentDatasourceIntentMetadataRequest(
            Coordinate(Guid.NewGuid()), LayoutKind.Final, Guid.NewGuid(), "main", Coordinate(Guid.NewGuid()), Guid.NewGuid(), "Hero");

        await Assert.ThrowsAsync<ContentOperationRefusedException>(() => Provider().PrepareDatasourceIntentAsync(request));
    }
}

/*
 * Tests two refusals of the renderings component provider. The provider is built over a page in
 * the master store, with a layout reader that returns an empty layout and a payload extension that
 * cannot be used. Adding a component together with a new datasource item must be refused before
 * any effect when no compound create writer is given. Preparing datasource intent for a page other
 * than the provider's own must throw ContentOperationRefusedException.
 */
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
using Ixrovik.Tests.Sql;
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

    /// <summary>
    /// Every member throws NotSupportedException, so no layout payload can be read or written
    /// through this extension.
    /// </summary>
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

    /// <summary>
    /// Page PageId in "master", language en, version 1; no compound create writer is passed to the
    /// provider.
    /// </summary>
    private static RenderingsComponentProvider Provider() => new RenderingsComponentProvider(
        new ContentItemDescriptor(PageId, "Home", "Home", "/home", Store, "en", 1, Guid.NewGuid(), "Page", Guid.NewGuid(), false),
        new Layouts(), new SqlDatabaseFixture.TraceLog(), layoutPayloads: new Payloads());

    /// <summary>
    /// Edit coordinate for an item in the master store, language en, version 1.
    /// </summary>
    private static ContentEditCoordinate Coordinate(Guid itemId) => new ContentEditCoordinate(new ContentItemAddress(Store, itemId), "en", 1);

    [Fact]
    public async Task Compound_add_is_refused_before_effects_when_the_store_has_no_compound_create_writer()
    {
        var datasource = new ComponentDatasourceCreateParticipant(
            new ContentTemplateRootCreateRequest(Coordinate(Guid.NewGuid()), Guid.NewGuid(), Guid.NewGuid(), "Hero"), "parent-rev");
        // Adds to placeholder "main" at index 0 on the provider's own page, against revision
        // "page-rev".
        var request = new ComponentDatasourceAddRequest(Coordinate(PageId), LayoutKind.Final, "page-rev", Guid.NewGuid(), null, "main", 0, datasource);

        var outcome = await Provider().AddComponentAndCreateDatasourceAsync(request);

        Assert.Equal(ComponentDatasourceAddOutcomeKind.RefusedBeforeEffects, outcome.Kind);
        Assert.Equal(ContentOperationRefusalReason.ProviderUnsupported, outcome.Refusal.Reason);
    }

    [Fact]
    public async Task Intent_for_another_page_is_refused()
    {
        // The first coordinate names a random item, not PageId, so the intent targets another
        // page.
        var request = new ComponentDatasourceIntentMetadataRequest(
            Coordinate(Guid.NewGuid()), LayoutKind.Final, Guid.NewGuid(), "main", Coordinate(Guid.NewGuid()), Guid.NewGuid(), "Hero");

        await Assert.ThrowsAsync<ContentOperationRefusedException>(() => Provider().PrepareDatasourceIntentAsync(request));
    }
}

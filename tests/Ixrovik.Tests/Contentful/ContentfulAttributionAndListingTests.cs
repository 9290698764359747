/*
 * Tests two separate paths. The first is ContentfulWriteAttribution, which decides whether a mount
 * admits a write. It is built over providers that differ only in their WriteAttribution option and
 * start from an empty space snapshot. The second is ContentfulHeldListing.Query, which filters,
 * sorts and pages a snapshot built here from inline delivery JSON: one "article" type, three
 * entries and one locale. Both paths take their configuration from the shared Options helper, so
 * the space, environment and token are the same in every case.
 */
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Contracts;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixrovik.Tests.Contentful;

/// <summary>
/// Who a Contentful mount lets write, and how a held snapshot lists its entries.
/// </summary>
public class ContentfulAttributionAndListingTests
{
    /// <summary>
    /// Web defaults read property names case-insensitively and camelCased, so keys such as "sys"
    /// and "displayField" in the inline JSON bind to the Cda records.
    /// </summary>
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    [Fact]
    public void AServiceMountAdmitsEveryWriterAndALinkedUserMountRefusesAnUnknownOne()
    {
        using var service = Provider(ContentfulOptions.ServiceWriteAttribution);
        var serviceAttribution = new ContentfulWriteAttribution(service);
        // A null refusal means the write is admitted. The service mount admits both the system
        // subject and an unknown one.
        Assert.Null(serviceAttribution.WriteRefusalFor(new ActingSubject(ActingSubjectKind.System, "system", null)));
        Assert.Null(serviceAttribution.WriteRefusalFor(ActingSubject.Unknown));

        // Same provider setup as above, but with linked-user attribution, so each acting subject
        // needs its own link.
        using var linked = Provider(ContentfulOptions.LinkedUserWriteAttribution);
        var linkedAttribution = new ContentfulWriteAttribution(linked);
        // A system subject is not a person with a link of their own, so it is refused like an unknown one.
        Assert.Contains("acting identity is unknown", linkedAttribution.WriteRefusalFor(new ActingSubject(ActingSubjectKind.System, "system", null)));
        Assert.Contains("acting identity is unknown", linkedAttribution.WriteRefusalFor(ActingSubject.Unknown));
    }

    [Fact]
    public void TheHeldListingFiltersSortsAndPagesTheEntriesAtTheContentRootOnly()
    {
        var snapshot = Snapshot();

        // The default order is by name. Total counts all three matches while Take 2 returns only
        // Alpha and Beta, and the non-null continuation marks that a row is left.
        var byName = ContentfulHeldListing.Query(snapshot, new ContentQueryRequest { ScopeId = ContentfulIds.Root, Take = 2 });
        Assert.Equal(3, byName.Total);
        Assert.Equal(["Alpha", "Beta"], byName.Rows.Select(row => row.Name));
        Assert.Equal("article", byName.Rows[0].ContentTypeId);
        Assert.NotNull(byName.Continuation);

        // Handing back the earlier continuation resumes after the second row. The last page holds
        // only e3, and its continuation is null.
        var next = ContentfulHeldListing.Query(snapshot, new ContentQueryRequest { ScopeId = ContentfulIds.Root, Take = 2, Continuation = byName.Continuation });
        // An entry with no name field is named by its sys id, and an undated one sorts last.
        Assert.Equal(["e3"], next.Rows.Select(row => row.Name));
        Assert.Null(next.Continuation);

        // With no ScopeId set, all three entries are still listed. Sorted by updatedAt descending,
        // e1 (March, Beta) comes before e2 (February, Alpha), and e3 has no updatedAt.
        var newest = ContentfulHeldListing.Query(snapshot, new ContentQueryRequest { SortBy = "updated", SortDescending = true });
        Assert.Equal(["Beta", "Alpha", "e3"], newest.Rows.Select(row => row.Name));

        // The lowercase "alp" matches "Alpha", so the text filter does not require the case to
        // match here.
        var text = ContentfulHeldListing.Query(snapshot, new ContentQueryRequest { ScopeId = ContentfulIds.Root, Text = "alp" });
        Assert.Equal(["Alpha"], text.Rows.Select(row => row.Name));
        // The snapshot declares no "page" type, so filtering on it leaves no rows.
        var otherType = ContentfulHeldListing.Query(snapshot, new ContentQueryRequest { ScopeId = ContentfulIds.Root, ContentTypeId = "page" });
        Assert.Empty(otherType.Rows);

        // A scope that offers no entry types lists nothing; the media root lists files, of which there are none.
        Assert.Equal(0, ContentfulHeldListing.Query(snapshot, new ContentQueryRequest { ScopeId = ContentfulIds.BlocksRoot }).Total);
        Assert.Equal(0, ContentfulHeldListing.Query(snapshot, new ContentQueryRequest { ScopeId = ContentfulIds.MediaRoot }).Total);
    }

    /// <summary>
    /// Defaults to service attribution. Snapshot calls it with no argument, and Provider passes the
    /// mode under test.
    /// </summary>
    static ContentfulOptions Options(string writeAttribution = ContentfulOptions.ServiceWriteAttribution) => new()
    {
        SpaceId = "space1",
        Environment = "master",
        WriteAttribution = writeAttribution,
        ManagementToken = "management-token",
    };

    /// <summary>
    /// Each provider gets an empty snapshot of its own options, so the attribution cases never
    /// depend on the listing data.
    /// </summary>
    static ContentfulItemProvider Provider(string writeAttribution)
    {
        var options = Options(writeAttribution);
        return new ContentfulItemProvider(options, NullLogger.Instance, ContentfulSpaceSnapshot.Empty(options), null);
    }

    static ContentfulSpaceSnapshot Snapshot()
    {
        // The one content type uses "title" as its display field, and Query reads that field as
        // each entry's name.
        var types = new List<CdaContentType>
        {
            JsonSerializer.Deserialize<CdaContentType>("""
                { "sys": { "id": "article", "type": "ContentType" }, "name": "Article", "displayField": "title",
                  "fields": [ { "id": "title", "name": "Title", "type": "Symbol", "localized": true } ] }
                """, Web)!,
        };
        // The three entries are e1 "Beta" (March), e2 "Alpha" (February) and e3 with neither a
        // title nor a date.
        var entries = new List<CdaEntry>
        {
            Entry("e1", "Beta", "2026-03-01T00:00:00Z"),
            Entry("e2", "Alpha", "2026-02-01T00:00:00Z"),
            Entry("e3", null, null),
        };
        var locales = new List<CdaLocale>
        {
            JsonSerializer.Deserialize<CdaLocale>("""{ "code": "en-US", "name": "English", "default": true }""", Web)!,
        };
        // The empty collection passed between entries and locales gives the snapshot nothing else
        // to list.
        return ContentfulSpaceSnapshot.Build(types, entries, [], locales, Options());
    }

    /// <summary>
    /// The $$ raw string makes single braces literal and double braces interpolations. A null
    /// updatedAt leaves the property out entirely, and a null title leaves "fields" an empty object
    /// rather than holding a null value.
    /// </summary>
    static CdaEntry Entry(string id, string? title, string? updatedAt) =>
        JsonSerializer.Deserialize<CdaEntry>(
            $$"""
            { "sys": { "id": "{{id}}", "type": "Entry", "contentType": { "sys": { "id": "article" } }{{(updatedAt is null ? "" : $", \"updatedAt\": \"{updatedAt}\"")}} },
              "fields": { {{(title is null ? "" : $"\"title\": {{ \"en-US\": \"{title}\" }}")}} } }
            """, Web)!;
}

/*
 * Exercises ContentfulContentValidation in two ways. The first path, OverProjection, pairs a
 * HeldEntries source with access built over a test Mount. It first checks the store id and the
 * reader's standing, then checks the held values, or a pending patch, against the entry type's
 * rules. The second path, Findings, runs the same rules directly on a raw fields object for one
 * locale and a default locale. The shared "product" type has one field per rule kind, so each kind
 * can be broken on its own.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Contracts;
using Xunit;

namespace Ixrovik.Tests.Contentful;

public class ContentfulContentValidationTests
{
    /// <summary>
    /// Web defaults let the lowercase JSON keys bind to CdaContentType's properties.
    /// </summary>
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The store id that both Access and HeldEntries report. A reference to any other store is not
    /// served.
    /// </summary>
    const string Store = "cf-validation";

    /// <summary>
    /// Rules per field: title is at most 10 characters; code must match ^[A-Z]+$; slug's pattern
    /// carries the flag "i"; stock lies in the range 0 to 100; color is red or blue; each tag is
    /// new or sale. Hidden is required but omitted.
    /// </summary>
    const string ProductType = """
        {
          "sys": { "id": "product", "type": "ContentType" },
          "name": "Product",
          "fields": [
            { "id": "title", "name": "Title", "type": "Symbol", "localized": true, "required": true,
              "validations": [ { "size": { "max": 10 } } ] },
            { "id": "code", "name": "Code", "type": "Symbol", "validations": [ { "regexp": { "pattern": "^[A-Z]+$" } } ] },
            { "id": "slug", "name": "Slug", "type": "Symbol", "validations": [ { "regexp": { "pattern": "^[a-z]+$", "flags": "i" } } ] },
            { "id": "stock", "name": "Stock", "type": "Integer", "validations": [ { "range": { "min": 0, "max": 100 } } ] },
            { "id": "color", "name": "Color", "type": "Symbol", "validations": [ { "in": [ "red", "blue" ] } ], "required": true },
            { "id": "tags", "name": "Tags", "type": "Array", "items": { "type": "Symbol", "validations": [ { "in": [ "new", "sale" ] } ] } },
            { "id": "hidden", "name": "Hidden", "type": "Symbol", "required": true, "omitted": true }
          ]
        }
        """;

    static readonly CdaContentType Product = JsonSerializer.Deserialize<CdaContentType>(ProductType, Web)!;

    /// <summary>
    /// Find and ValuesOf answer only for this id, and any other id gets null.
    /// </summary>
    static readonly Guid ItemId = ContentfulIds.Entry("product-1");

    [Fact]
    public async Task AHeldEntryIsCheckedAgainstItsTypesRulesAndAPendingPatchIsCheckedWithIt()
    {
        // The title "A title far too long" has 20 characters against a maximum of 10. The required
        // color holds "red", and the omitted hidden field is absent yet raises nothing.
        var entries = new HeldEntries(new JsonObject
        {
            ["title"] = new JsonObject { ["en-US"] = "A title far too long" },
            ["color"] = new JsonObject { ["en-US"] = "red" },
        });
        // OverProjection takes its values from the entries source and its permission decisions
        // from the access.
        var validation = ContentfulContentValidation.OverProjection(entries, Access(new Mount()));
        var reference = new ContentRef(Store, ItemId, "en-US", VersionSelector.Current);

        var answer = await validation.ValidateAsync(reference, ContentValidationMoment.Explicit);

        Assert.True(answer.IsChecked);
        // The item name comes from the ContentfulPilotEntry that HeldEntries.Find returns.
        Assert.Equal("Product one", answer.ItemName);
        var size = Assert.Single(answer.Issues);
        Assert.Equal("contentful:size", size.RuleToken);
        Assert.Equal("title", size.FieldName);
        // FieldId is derived from the type key and the field id, not from the item.
        Assert.Equal(ContentfulIds.TemplateField("product", "title"), size.FieldId);

        // The pending title is checked in place of the stored one.
        var pending = await validation.ValidateAsync(reference, ContentValidationMoment.Explicit, FieldPatch.Set("title", "Short"));
        // "Short" has 5 characters, within the maximum of 10, so the patched entry has no issues.
        Assert.True(pending.IsChecked);
        Assert.Empty(pending.Issues);
    }

    [Fact]
    public async Task AnotherStoreIsNotServedAndASubjectThatMayNotReadIsRefused()
    {
        var entries = new HeldEntries(new JsonObject());
        var served = ContentfulContentValidation.OverProjection(entries, Access(new Mount()));
        // The reference names the store "other", which is not Store, so the answer is NotServed
        // rather than a check.
        var foreign = await served.ValidateAsync(new ContentRef("other", ItemId, "en-US", VersionSelector.Current), ContentValidationMoment.Publish);
        Assert.Equal(ContentValidationAnswerKind.NotServed, foreign.Kind);

        // A linked-user mount refuses a reader with no link before any value is looked at.
        var linked = ContentfulContentValidation.OverProjection(entries, Access(new Mount { RequiresLinkedUser = true }));
        // Mount.HasActiveLink always answers false, so the linked person never has a link and the
        // check is refused.
        var refused = await linked.ValidateAsync(new ContentRef(Store, ItemId, "en-US", VersionSelector.Current), ContentValidationMoment.Publish);
        Assert.True(refused.IsRefused);
    }

    [Fact]
    public void EachDeclaredRuleFindsWhatBreaksItAndAForeignPatternIsNotBuilt()
    {
        // Expected per field: title "Titel" (5 characters) passes; code "ab1" breaks the regexp;
        // slug's pattern cannot be built; stock 101 exceeds 100; green is not in the list; the tag
        // "old" is not allowed.
        var fields = new JsonObject
        {
            ["title"] = new JsonObject { ["de-DE"] = "Titel" },
            ["code"] = new JsonObject { ["en-US"] = "ab1" },
            ["slug"] = new JsonObject { ["en-US"] = "Anything" },
            ["stock"] = new JsonObject { ["en-US"] = 101 },
            ["color"] = new JsonObject { ["en-US"] = "green" },
            ["tags"] = new JsonObject { ["en-US"] = new JsonArray("new", "old") },
        };

        // The title is localized and read in de-DE; every other field holds its one value in the default locale.
        var findings = ContentfulContentValidation.Findings(Product, fields, "de-DE", "en-US");

        // Findings follow the order in which the type declares its fields: code, slug, stock,
        // color, tags.
        Assert.Equal(
            ["contentful:regexp", "contentful:regexp", "contentful:range", "contentful:in", "contentful:items.in"],
            findings.Select(finding => finding.RuleToken));
        // Index 1 is the slug rule, whose pattern carries the "i" flag.
        var notBuilt = findings[1];
        Assert.Equal("slug", notBuilt.FieldName);
        Assert.Equal(ContentValidationFailure.NotBuilt, notBuilt.Failure);
        Assert.False(notBuilt.IsIssue);
        // Every finding whose rule could be built is reported as an Error.
        Assert.All(findings.Where(finding => finding.Failure == ContentValidationFailure.None),
            finding => Assert.Equal(ContentFindingSeverity.Error, finding.Severity));

        // A required field that is blank in the checked locale is one finding, and its other rules are not run.
        var blank = ContentfulContentValidation.Findings(Product, new JsonObject
        {
            ["title"] = new JsonObject { ["en-US"] = "   " },
            ["color"] = new JsonObject { ["en-US"] = "blue" },
        }, "en-US", "en-US");
        // The title holds only spaces, so it counts as blank. Color "blue" passes, which leaves
        // the single required finding, and its message uses the field's display name.
        var required = Assert.Single(blank);
        Assert.Equal("contentful:required", required.RuleToken);
        Assert.Equal("'Title' is required.", required.Message);
    }

    /// <summary>
    /// Ties the shared store id to an authority that answers from the given mount.
    /// </summary>
    static ContentfulContentAccess Access(Mount mount) => new(Store, new ContentfulAccessAuthority(mount));

    /// <summary>
    /// A fixed attribution: it can always write and has a service credential. RequiresLinkedUser
    /// decides whether the acting subject is a person or the system subject.
    /// </summary>
    sealed class Mount : IContentfulMountAttribution
    {
        public bool RequiresLinkedUser { get; init; }
        public bool CanWrite => true;
        public bool HasServiceCredential => true;
        public ActingSubject? ActingSubject => RequiresLinkedUser
            ? new ActingSubject(ActingSubjectKind.Person, "person-1", "person")
            : new ActingSubject(ActingSubjectKind.System, "system", null);
        /// <summary>
        /// Both answers are always false, so no subject ever holds a link or a service grant.
        /// </summary>
        public bool HasActiveLink(ActingSubject subject) => false;
        public bool HasServiceGrant(ActingSubject subject) => false;
    }

    /// <summary>
    /// Serves one product entry over the given fields, with en-US as its default locale and de-DE
    /// as its second.
    /// </summary>
    sealed class HeldEntries(JsonObject fields) : IContentfulPilotEntries
    {
        public string StoreId => Store;
        public IReadOnlyList<string> Locales => ["en-US", "de-DE"];
        public string DefaultLocale => "en-US";

        /// <summary>
        /// "Product one" is the name that the validation answer reports as ItemName.
        /// </summary>
        public ContentfulPilotEntry? Find(Guid itemId) =>
            itemId == ItemId ? new ContentfulPilotEntry(ItemId, "product-1", Product, "Product one") : null;

        public CdaContentType? FindType(string typeKey) => typeKey == "product" ? Product : null;
        /// <summary>
        /// Nothing can be created anywhere, and these tests never create.
        /// </summary>
        public IReadOnlyList<CdaContentType> CreatableUnder(Guid parentId) => [];

        /// <summary>
        /// The fields are wrapped through ContentfulRawFields.From, so validation reads exactly the
        /// JSON each test builds.
        /// </summary>
        public ContentfulEntryValues? ValuesOf(Guid itemId) => itemId == ItemId
            ? new ContentfulEntryValues(ItemId, "product-1", "product", ContentfulRawFields.From(fields), null!)
            : null;
    }
}

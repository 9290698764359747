/*
 * Checks that Typo3EditableContent refuses a save itself when the reference, the reader or the
 * revision token breaks its contract. Each editable is built over the reads from
 * Typo3FieldWritesTests, and every case expects a refusal or conflict outcome.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Http;
using Ixrovik.Typo3.Writes;
using Xunit;

namespace Ixrovik.Tests.Typo3;

public class Typo3EditableContentTests
{
    /// <summary>
    /// Reuses the reads and bound page id from Typo3FieldWritesTests. Capabilities are reported for
    /// that store with the operations Typo3EditableContent declares.
    /// </summary>
    private static async Task<(Typo3EditableContent Editable, Guid Page)> EditableAsync(MountReader reader)
    {
        var (reads, page) = await Typo3FieldWritesTests.ReadsAsync();
        var writes = new Typo3Writes(reads.Client, null!, reads.StoreId);
        var editable = new Typo3EditableContent(reads, reader, writes, null,
            () => new StoreOperationCapabilities(reads.StoreId, new Ixrovik.Providers.ContentCapabilitySet(true, []), Typo3EditableContent.Operations));
        return (editable, page);
    }

    /// <summary>
    /// Each row spoils one part of the reference: a Current selector instead of an exact version, a
    /// foreign store id, or a locale the site lacks (it defines only en-US).
    /// </summary>
    public static TheoryData<string, string, bool, string> Refused => new()
    {
        // store, locale, moving selector, what the refusal names
        { "typo3-site", "en-US", true, "exact coordinate" },
        { "other-store", "en-US", false, "does not belong to this TYPO3 mount" },
        { "typo3-site", "fr-FR", false, "no language 'fr-FR'" },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public async Task ASaveTheContractForbidsIsRefusedBeforeTypo3IsAsked(string store, string locale, bool moving, string names)
    {
        var (editable, page) = await EditableAsync(MountReader.Person("person-1", 1, "7"));
        var reference = new ContentRef(store, page, locale, moving ? VersionSelector.Current : VersionSelector.Unversioned);

        var outcome = await editable.SaveAsync(reference, FieldPatch.Set("title", "New"), RevisionToken.From("ty1.pages.12.0.1"));

        Assert.Contains(names, Assert.IsType<MutationOutcome.Rejected>(outcome).Message);
    }

    [Fact]
    public async Task ASaveWithoutALinkedPersonOrWithAnUnreadableRevisionIsNotSent()
    {
        var (nobody, page) = await EditableAsync(MountReader.Nobody);
        var (person, _) = await EditableAsync(MountReader.Person("person-1", 1, "7"));
        var reference = new ContentRef("typo3-site", page, "en-US", VersionSelector.Unversioned);

        // The Nobody reader has no linked person, so that save is an authorization rejection. A
        // token that does not read as one issued for this item yields a conflict instead.
        var refused = await nobody.SaveAsync(reference, FieldPatch.Set("title", "New"), RevisionToken.From("ty1.pages.12.0.1"));
        var conflict = await person.SaveAsync(reference, FieldPatch.Set("title", "New"), RevisionToken.From("not-a-token"));

        Assert.Equal(MutationOutcome.RejectionKind.Authorization, Assert.IsType<MutationOutcome.Rejected>(refused).Kind);
        Assert.Equal(ContentRevisionConflictKind.NotIssuedForItem, Assert.IsType<MutationOutcome.Conflict>(conflict).Kind);
    }
}

/*
 * Pins down the CommentIdentity rules for comment rows: full qualification and legacy rows, the
 * spelling of store and language coordinates, native, confirmed and entry-wide states, and
 * related-item references. It also checks CommentEntryAdmission, which narrows who is notified
 * about an unconfirmed native comment.
 */
using Ixrovik.Reviews;
using Xunit;

namespace Ixrovik.Tests.Tasks;

public class CommentIdentityTests
{
    /// <summary>
    /// Returns a row with every coordinate filled; each test spoils one field to see which rule
    /// rejects it.
    /// </summary>
    private static Comment Qualified() => new()
    {
        MainItemStore = "web", MainItemId = Guid.NewGuid(), Language = "en", Version = 1,
        TargetKind = "content", TargetStore = "web", ItemId = Guid.NewGuid(), TargetLanguage = "en", TargetVersion = 1,
        Author = "anna",
    };

    [Fact]
    public void ALegacyRowIsReadOnlyAndReadableOnlyByItsAuthorOrAnAdministrator()
    {
        var legacy = Qualified();
        // Clearing only TargetKind makes the row legacy: not qualified and not writable. It stays
        // readable by its author compared without regard to case, or by anyone passing the
        // administrator flag.
        legacy.TargetKind = null;

        Assert.True(CommentIdentity.IsFullyQualified(Qualified()));
        Assert.False(CommentIdentity.IsFullyQualified(legacy));
        Assert.Throws<ArgumentException>(() => CommentIdentity.RequireWritable(legacy));
        Assert.True(CommentIdentity.CanReadLegacyAudit(legacy, "ANNA", false));
        Assert.False(CommentIdentity.CanReadLegacyAudit(legacy, "ben", false));
        Assert.True(CommentIdentity.CanReadLegacyAudit(legacy, "ben", true));
        // A qualified row is never judged by the audit rule.
        Assert.False(CommentIdentity.CanReadLegacyAudit(Qualified(), "anna", true));
    }

    /// <summary>
    /// Each case breaks one spelling: a leading space in the store, the "*" wildcard as language, a
    /// space inside the language, or an empty store. Any one of them makes HasMainCoordinate false.
    /// </summary>
    [Theory]
    [InlineData(" web", "en")]
    [InlineData("web", "*")]
    [InlineData("web", "en us")]
    [InlineData("", "en")]
    public void StoresAndLanguagesHaveOneSpellingAndTheWildcardIsNoLanguage(string store, string language)
    {
        var comment = Qualified();
        comment.MainItemStore = store;
        comment.Language = language;

        Assert.False(CommentIdentity.HasMainCoordinate(comment));
    }

    [Fact]
    public void OnlyAConfirmedNativeRowIsConfirmedAndOnlyNativeEntryRowsAreEntryWide()
    {
        var posting = Qualified();
        posting.Residence = "native";
        posting.NativeState = "posting";
        posting.LocaleScope = "entry";
        var local = Qualified();
        // This row has entry scope but no native residence. It is not entry-wide, so native
        // residence and entry scope are both required.
        local.LocaleScope = "entry";

        Assert.True(CommentIdentity.IsNative(posting));
        Assert.False(CommentIdentity.IsConfirmedNative(posting));
        posting.NativeState = "native";
        Assert.True(CommentIdentity.IsConfirmedNative(posting));
        Assert.True(CommentIdentity.IsEntryWide(posting));
        Assert.False(CommentIdentity.IsEntryWide(local));
    }

    [Fact]
    public void ReferencesNameAContentStoreOrAreStorelessSettingTags()
    {
        var id = Guid.NewGuid();

        Assert.True(CommentIdentity.IsQualifiedReference(new CommentRelatedItem { ItemId = id, ReferenceKind = "content", Store = "web" }));
        Assert.True(CommentIdentity.IsQualifiedReference(new CommentRelatedItem { ItemId = id, ReferenceKind = "setting-tag" }));
        Assert.False(CommentIdentity.IsQualifiedReference(new CommentRelatedItem { ItemId = id, ReferenceKind = "setting-tag", Store = "web" }));
        Assert.False(CommentIdentity.IsQualifiedReference(new CommentRelatedItem { ItemId = id, ReferenceKind = "content" }));
    }

    [Fact]
    public async Task AnUnconfirmedNativeCommentNotifiesOnlyItsAuthorAndALocalNoteAsksNothingMore()
    {
        var posting = Qualified();
        posting.Residence = "native";
        posting.NativeState = "posting";
        // For an unconfirmed native comment the admission is an async predicate over user ids that
        // admits the author, compared without regard to case, and refuses others. A
        // component-targeted local comment gets null, meaning no extra check.
        var admit = CommentEntryAdmission.RecipientAdmissionFor(posting);

        Assert.True(await admit("Anna"));
        Assert.False(await admit("ben"));
        var local = Qualified();
        local.TargetKind = "component";
        Assert.Null(CommentEntryAdmission.RecipientAdmissionFor(local));
    }
}

using System.Reflection;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Contracts;
using Xunit;
using static Ixrovik.Tests.Contentful.ContentfulProviderMediaTests;

namespace Ixrovik.Tests.Contentful;

/// <summary>
/// How the media face states a Contentful asset delete and upload in the content contract: a fenced
/// delete's conflict, the undo a space without a recycle bin cannot give, a delete stopped after the
/// unpublish, and the uploads it refuses.
/// </summary>
public class ContentfulMediaContractTests
{
    [Fact]
    public async Task ADeleteIsStatedWithTheRevisionItWasFencedAtAndNoUndo()
    {
        var space = new Space { Version = 3 };
        using var provider = Provider(space, out var snapshot);
        var media = Media(provider, snapshot);
        var itemId = Guid.NewGuid();
        provider.RegisterPendingAsset(Editor, itemId, "Logo");
        var medium = Reference(StoreId, itemId);

        var conflict = Assert.IsType<MutationOutcome.Conflict>(
            await media.DeleteAsync(medium, ContentfulEditableContent.AssetRevision(2)));
        Assert.Equal(ContentfulEditableContent.AssetRevision(3), conflict.CurrentRevision);

        var deleted = Assert.IsType<MutationOutcome.Succeeded>(
            await media.DeleteAsync(medium, ContentfulEditableContent.AssetRevision(3)));
        Assert.Equal(ContentfulContentMedia.NoRecoverableCopyReason,
            Assert.IsType<UndoAvailability.Unavailable>(deleted.Receipt.Undo).Reason);
        Assert.Equal([ContentfulContentMedia.RecoverableRequestWarning], deleted.Receipt.Warnings);

        // A published asset that changes once unpublished is kept as a draft: the unpublish is done, the delete is not.
        var published = Guid.NewGuid();
        provider.RegisterPendingAsset(Editor, published, "Banner");
        space.Published = 3;
        space.ChangedAfterUnpublish = true;
        var partial = Assert.IsType<MutationOutcome.Partial>(
            await media.DeleteAsync(Reference(StoreId, published), null, permanent: true));
        Assert.Equal(ContentfulContentMedia.UnpublishedNotDeletedStep, Assert.Single(partial.Completed).Description);
        Assert.Equal(ContentfulContentMedia.ChangedAfterUnpublishStep, Assert.Single(partial.Remaining).Description);
    }

    [Fact]
    public async Task TheMediaFaceRefusesWhatTheSpaceCannotTake()
    {
        using var provider = Provider(new Space(), out var snapshot);
        var media = Media(provider, snapshot);
        using var data = new MemoryStream([1, 2, 3]);

        // A space keeps its assets without folders.
        var folder = Assert.IsType<MutationOutcome.Rejected>(await media.UploadAsync(
            new ContentMediaUpload(Reference(StoreId, ContentfulIds.MediaRoot), "Logo", "logo.png", "image/png", data)));
        Assert.Equal(MutationOutcome.RejectionKind.Applicability, folder.Kind);
        Assert.Equal(ContentfulContentMedia.FolderRefusal, folder.Message);

        // An entry is no asset, and another store's medium is not this one's.
        Assert.IsType<MutationOutcome.Rejected>(await media.DeleteAsync(Reference(StoreId, ContentfulIds.Root), null));
        Assert.IsType<MutationOutcome.Rejected>(await media.DeleteAsync(Reference("contentful:other/master", Guid.NewGuid()), null));

        // Without a mount the face serves its assets read-only.
        var readOnly = new ContentfulContentMedia(new ContentfulSnapshotPilotEntries(StoreId, () => snapshot), Allowing<IContentAccess>(), null);
        Assert.False(readOnly.TakesUploads);
        Assert.Empty(readOnly.DeclaredOperations());
        Assert.Equal(MutationOutcome.RejectionKind.Applicability,
            Assert.IsType<MutationOutcome.Rejected>(await readOnly.DeleteAsync(Reference(StoreId, Guid.NewGuid()), null)).Kind);
    }

    private static ContentfulContentMedia Media(ContentfulItemProvider provider, ContentfulSpaceSnapshot snapshot)
    {
        var mount = DispatchProxy.Create<IContentfulMountAccessor, Mount>();
        ((Mount)(object)mount).Provider = provider;
        return new ContentfulContentMedia(
            new ContentfulSnapshotPilotEntries(StoreId, () => snapshot),
            Allowing<IContentAccess>(),
            new ContentfulMediaWriters(mount, () => Editor));
    }

    private static T Allowing<T>() where T : class => DispatchProxy.Create<T, Allow>();

    /// <summary>Grants every access the face asks about.</summary>
    internal class Allow : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod!.ReturnType == typeof(bool) ? true : throw new NotSupportedException(targetMethod.Name);
    }

    /// <summary>Runs every leased call on the one provider.</summary>
    internal class Mount : DispatchProxy
    {
        internal ContentfulItemProvider Provider { get; set; } = null!;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            ((Delegate)args![0]!).DynamicInvoke(Provider);
    }
}

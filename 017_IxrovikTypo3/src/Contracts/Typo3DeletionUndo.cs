using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Structure;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// Says, before a delete is accepted for execution, whether the undo the editor is
/// about to be promised is one the accepted delete will actually leave.
/// </summary>
internal sealed class Typo3DeletionUndo(Typo3StoreReads reads, MountReader reader)
    : IDeletionUndoExtension
{
    private readonly Typo3StoreReads _reads = reads ?? throw new ArgumentNullException(nameof(reads));
    private readonly MountReader _reader = reader ?? throw new ArgumentNullException(nameof(reader));

    /// <summary>
    /// Names the removal TYPO3 performs, when there is one: a page that cannot be restored
    /// after the delete gets a notice, every other page gets none.
    /// </summary>
    public async Task<string?> UndoNoticeAsync(ContentRef target, CancellationToken cancellationToken = default)
    {
        // Only pages in this store, other than the pages root, and only with a reader that can
        // read, are examined; anything else gets no notice.
        ArgumentNullException.ThrowIfNull(target);

        if (!ContentRefGate.Serves(_reads.StoreId, target) || target.ItemId == _reads.PagesRoot || !_reader.Reads)
            return null;

        // An unknown locale falls back to language 0 here, unlike type description, which gives
        // up.
        var language = _reads.LanguageOf(target.Locale) ?? 0;
        var page = await _reads.ItemAsync(_reader, target.ItemId, language, cancellationToken).ConfigureAwait(false);
        // Only nodes (pages) can carry a notice; a missing item or any other kind gets none.
        if (page is not { Kind: Typo3ItemKind.Page })
            return null;

        // A notice is returned only when the page's coordinate, or any coordinate when none exists
        // in that language, is not restorable after deletion.
        return Typo3ContentMutations.Restorable(page.Coordinate(language) ?? page.Any)
            ? null
            : "This page was made or moved in the TYPO3 workspace: TYPO3 removes it on delete, and Ixrovik cannot put it back. Discard the change in TYPO3 instead, if that is what you want.";
    }
}

/*
 * Narrows the shown references to this store, asks the provider about their item ids for the
 * acting person, and maps each finding back to a shown reference as a change.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Contentful.Contracts;

// Checks the shown items of one store through the provider, reporting which
// of them became visible or left view, for up to 200 shown items.
internal sealed class ContentfulShownItemsCheck : IShownItemsCheckExtension
{
    private readonly string _storeId;
    private readonly ContentfulItemProvider _provider;

    public ContentfulShownItemsCheck(string storeId, ContentfulItemProvider provider)
    {
        if (string.IsNullOrWhiteSpace(storeId))
            throw new ArgumentException("A check belongs to one named store.", nameof(storeId));
        _storeId = storeId;
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public async Task<ShownItemsCheck> CheckAsync(
        IReadOnlyList<ContentRef> shown,
        ActingSubject person,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shown);
        ArgumentNullException.ThrowIfNull(person);
        // Null references and other stores' references are dropped; duplicates stay, so one item
        // id can be sent twice.
        var mine = shown.Where(reference => reference is not null
            && string.Equals(reference.StoreId, _storeId, StringComparison.Ordinal)).ToList();
        // When nothing of this store is shown, the provider is never asked.
        if (mine.Count == 0)
            return ShownItemsCheck.Nothing;
        var findings = await _provider.CheckShownItemsAsync(
            mine.Select(reference => reference.ItemId).ToList(), person, cancellationToken)
            .ConfigureAwait(false);
        // Each finding is matched to the first shown reference with its item id; First throws if
        // the provider returns an id that was not sent. Anything not Gone counts as Changed.
        var changes = findings.Select(finding =>
            new ShownItemChange(
                mine.First(reference => reference.ItemId == finding.ItemId),
                !finding.Gone ? ShownItemChangeKind.Changed : ShownItemChangeKind.Gone))
            .ToList();
        // Example: 250 shown items of this store give 200, and 30 give 30.
        return new ShownItemsCheck(changes, Math.Min(mine.Count, 200));
    }
}

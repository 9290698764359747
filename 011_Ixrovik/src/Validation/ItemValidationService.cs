using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Validation;

/// <summary>
/// Validates item versions through their content store's validation face.
/// </summary>
public sealed class ItemValidationService : IItemValidationService
{
    private readonly IContentStores _stores;

    /// <param name="stores">The store registry; null reads the registry the contract reads use.</param>
    public ItemValidationService(IContentStores stores = null)
    {
        _stores = stores;
    }

    public ItemValidationOutcome Validate(ContentItemDescriptor item, ItemValidationMode mode)
    {
        if (item == null)
            throw new ArgumentNullException(nameof(item));
        var answer = ContractValidation.RunAsync(_stores, item.StoreId, item.Id, item.LanguageName, item.Version, MomentOf(mode))
            .GetAwaiter().GetResult();
        return new ItemValidationOutcome(item, answer);
    }

    public IReadOnlyList<ItemValidationOutcome> ValidateMany(IReadOnlyList<ContentItemDescriptor> items, ItemValidationMode mode)
        => (items ?? Array.Empty<ContentItemDescriptor>()).Select(item => Validate(item, mode)).ToList();

    /// <summary>A workflow validation is the store's workflow moment; the validate button asks explicitly.</summary>
    private static ContentValidationMoment MomentOf(ItemValidationMode mode)
        => mode == ItemValidationMode.Workflow ? ContentValidationMoment.Workflow : ContentValidationMoment.Explicit;
}

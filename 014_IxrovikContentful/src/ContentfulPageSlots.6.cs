namespace Ixrovik.Contentful;

internal sealed partial class ContentfulPageSlots
{
    /// <summary>
    /// A render-shaped slot reconstructed from <see cref="ContentfulItemProvider.ContentfulSlotCell"/> plus its
    /// field type and origin.
    /// </summary>
    private readonly partial record struct ViewSlot;

    /// <summary>
    /// A slot link as the space recorded it, its owner the entry the slot lives on.
    /// </summary>
    private readonly record struct OwnedLink(Owner Owner, ContentfulItemProvider.ContentfulPageLink Link);

    /// <summary>
    /// One owner's part of a slot edit: the version fence its write is checked against and the change it applies.
    /// </summary>
    private sealed record OwnerStep(
        Owner Owner,
        string Fence,
        Action<ContentfulItemProvider.ContentfulSlotEditor> Mutate);
}

using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Validation;

/// <summary>
/// The validation of one item version: the item and its store's answer.
/// </summary>
public sealed class ItemValidationOutcome
{
    public ItemValidationOutcome(ContentItemDescriptor item, ContentValidationAnswer answer)
    {
        Item = item;
        Answer = answer;
    }

    public ContentItemDescriptor Item { get; }

    /// <summary>The store's answer; null when the item's store is unknown.</summary>
    public ContentValidationAnswer Answer { get; }
}

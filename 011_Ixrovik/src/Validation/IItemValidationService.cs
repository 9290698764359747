/*
 * Validates one content item, or a read-only list of items, under a mode that is either Workflow
 * or ValidateButton.
 */
using Ixrovik.Content;

namespace Ixrovik.Validation;

public interface IItemValidationService
{
    ItemValidationOutcome Validate(ContentItemDescriptor item, ItemValidationMode mode);
    IReadOnlyList<ItemValidationOutcome> ValidateMany(IReadOnlyList<ContentItemDescriptor> items, ItemValidationMode mode);
}

public enum ItemValidationMode
{
    Workflow,
    ValidateButton
}

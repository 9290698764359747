using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Personalization;

namespace Ixrovik.Models;

/// <summary>
/// A page's paired component layout as the editor edits it: the layout snapshot with its revision,
/// the components with their personalization rules, and the slots they sit in. Internal because it
/// carries the stated slot facts of the component providers.
/// </summary>
[PreserveNames]
internal sealed class EditableCompositionResponse
{
    public ContentEditCoordinate Coordinate { get; set; } = default!;
    public string Kind { get; set; }
    public string? Revision { get; set; }
    public string? ReadOnlyReason { get; set; }
    public bool UnversionedStore { get; set; }
    public LayoutDocument Layout { get; set; }
    public IReadOnlyList<ComponentData> Components { get; set; }

    /// <summary>Keyed by component id, compared without case.</summary>
    public Dictionary<string, PersonalizationRuleSetDto> RulesByComponentId { get; set; }

    public IReadOnlyList<string> Slots { get; set; }
    public IReadOnlyList<StatedSlotParent> SlotParents { get; set; }
    public IReadOnlyList<StatedSlotLanguage> SlotLanguages { get; set; }
}

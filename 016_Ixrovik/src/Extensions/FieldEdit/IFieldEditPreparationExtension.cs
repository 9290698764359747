using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Extensions.FieldEdit;

/// <summary>
/// Turns what a field-edit reference means into what the store performs on — one seam for the backend's
/// knowledge of itself (turn-extensibility.md §5.16). What a presenter knows is the request
/// and configuration; which item a coordinate means, which version it is positioned on, which
/// field a display name found, and what a value is worth are the store's, and
/// these methods are where the host is delegated to instead of deciding.
///
/// One seam serving tenant rendering proposals as well as field edits:
/// the rendering host's preparation is this extension's other
/// answers, and proposing and writing sit on the same identity-and-field model
/// (design/component-rendering.md edit paths). Carried by the harbors' native
/// Content facades (design/turn-extensibility.md §5.4); key requirements above every
/// source invariant.
/// </summary>
public interface IFieldEditPreparationExtension : IContentExtension
{
    /// <summary>The item the coordinate names, as the store itself sees that item; <c>null</c> when
    /// it names none it can read. The host establishes identity only from what the store answers —
    /// never from interpreting the coordinate itself (§5.16.1's litmus).</summary>
    FieldEditTarget? ResolveItemTarget(ContentEditCoordinate item);

    /// <summary>The target of a component's value, with the item's own coordinate applied first when
    /// given — the proposing presenter authors on the main item only, so an absent item
    /// coordinate names that item (§5.16.1: target vocabularies are per-type, so the
    /// derivation stays in the store). <c>null</c> when the page or component cannot be found.
    /// Shared/final has no meaning on HTTP.</summary>
    FieldEditTarget? ResolveComponentTarget(
        ContentEditCoordinate page,
        string componentId,
        ContentEditCoordinate? item);

    /// <summary>The versions that verified, in item order — the host asks each through
    /// <see cref="PrepareField"/> with hash checking off so a single missing language
    /// cannot blank the proposer (§5.16.4-6). Empty for an identity some other store holds
    /// (§5.16.1). Note this yields ARGUMENTS, not a decision: that one may be written is
    /// <see cref="PrepareField"/>'s refusal of it.</summary>
    IReadOnlyList<int> GetVersions(ContentItemDescriptor item);

    /// <summary>The label, the page-wide settings schema verdict, and the value a field-edit write
    /// or proposal of the item's <paramref name="field"/> would take, against the versions the
    /// item's home store holds (§5.16.5-7). One question so no proposer's admission can drift
    /// from what a write would then submit. <paramref name="isComplete"/> is the host's
    /// decision per path — the reported-content path alone checks the live hashes; rejecting
    /// on mismatch before the host's own validation serves a stale read would break create
    /// placeholders and Publisher-authored pages. <paramref name="enforceSchema"/> is the
    /// open author path's backpressure (§5.16.4) — off where the schema already wrote.</summary>
    FieldEditPreparation PrepareField(
        ContentItemDescriptor item,
        string field,
        string? value,
        bool isComplete,
        bool enforceSchema);

    /// <summary>
    /// Resolves the main item for an item descriptor.
    /// </summary>
    ItemDescriptor GetMainItem(ContentItemDescriptor item);
}

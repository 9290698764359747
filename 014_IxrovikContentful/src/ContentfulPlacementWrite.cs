/*
 * Immutable record of one placement write: page receipt, payload and block ids, plus optional
 * placed components, Guid-keyed string maps and warnings, each null when omitted.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Contentful;

internal sealed record ContentfulPlacementWrite(
    Ixrovik.Content.ContentConditionalWriteReceipt PageReceipt,
    string Payload,
    IReadOnlyList<Guid> Blocks,
    PlacedComponent? Placed = null,
    IReadOnlyDictionary<Guid, string>? MadeRevisions = null,
    IReadOnlyList<string>? Warnings = null,
    IReadOnlyDictionary<Guid, string>? MadeRestoredTo = null,
    IReadOnlyList<PlacedComponent>? PlacedAll = null);

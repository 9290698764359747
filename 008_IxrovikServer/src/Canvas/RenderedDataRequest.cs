/*
 * Holds a rendered data request for one store, locale and vocabulary, and the per-item answer
 * carrying either a parsed JSON entity or a refusal code.
 */
using System.Text.Json;

namespace Ixrovik.Server.Canvas;

/// <summary>
/// Phase 8.5.14: Request records for the rendered data boundary.
/// </summary>
internal sealed record RenderedDataRequest(
    string Store,
    string Locale,
    string Vocabulary,
    IReadOnlyList<RenderedDataItem> Items,
    IReadOnlyList<RenderedDataEntityKey> Entities);

internal sealed record RenderedDataItemAnswer(
    string ItemId,
    JsonElement? Entity,
    string? Refusal,
    string? Message = null)
{
    /// <summary>
    /// Builds an answer with no entity; the item id passes through unchanged, even when null.
    /// </summary>
    internal static RenderedDataItemAnswer Refused(string? itemId, string refusal, string? message = null) =>
        new(itemId!, null, refusal, message);
}

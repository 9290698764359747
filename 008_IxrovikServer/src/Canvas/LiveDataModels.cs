/*
 * Two immutable records: a rendered data item with its field ids, and a kind-and-key pair.
 */
namespace Ixrovik.Server.Canvas;

internal sealed record RenderedDataItem(string ItemId, IReadOnlyList<string> FieldIds);

internal sealed record RenderedDataEntityKey(string Kind, string Key);

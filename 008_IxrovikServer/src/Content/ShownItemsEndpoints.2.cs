/*
 * Declares the response shapes: an answer holding changed rows, a judged count, store names and
 * optional per-key intervals, plus each row's store, item id, locale and kind.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Ixrovik.Server.Content;

internal sealed record ShownItemsAnswer(
    IReadOnlyList<ShownItemsAnswerRow> Changes,
    int Judged,
    IReadOnlyList<string> Stores,
    IReadOnlyDictionary<string, int> Intervals = null);
internal sealed record ShownItemsAnswerRow(string Store, string ItemId, string Locale, string Kind);

/*
 * Turns a Contentful CMA error body into a typed 422 exception when its sys id names a validation,
 * invalid-entry or unresolved-link refusal, and yields null otherwise. TryParse checks the sys id
 * and the details.errors array, then maps each object error to a name, an optional locale and
 * field read from a "fields" path, and a detail sentence. When an error has no details text,
 * UnresolvedLinkSentence builds one from its link object. Text does every string lookup and treats
 * blank strings as missing.
 */
using System.Net.Http;
using System.Text.Json;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// A Contentful CMA HTTP exception whose body explicitly identifies a typed validation or
/// unresolved-link refusal.
/// </summary>
public sealed partial class CmaValidationFailedException : HttpRequestException {
    public IReadOnlyList<CmaValidationError> Errors { get; }

    private CmaValidationFailedException(string message, IReadOnlyList<CmaValidationError> errors)
        : base(message, null, System.Net.HttpStatusCode.UnprocessableEntity) => Errors = errors;

    /// <summary>
    /// Returns null for a blank or non-JSON body, a non-object root, another sys id, a missing
    /// errors array, or when no error is an object.
    /// </summary>
    public static CmaValidationFailedException? TryParse(string? body, string message) {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var sys = root.TryGetProperty("sys", out var source) && source.ValueKind == JsonValueKind.Object
                && source.TryGetProperty("id", out var identity) && identity.ValueKind == JsonValueKind.String
                ? identity.GetString() : null;
            if (sys != "ValidationFailed" && sys != "InvalidEntry" && sys != "UnresolvedLinks") return null;
            if (!root.TryGetProperty("details", out var details) || details.ValueKind != JsonValueKind.Object
                || !details.TryGetProperty("errors", out var errors) || errors.ValueKind != JsonValueKind.Array) return null;

            var parsed = new List<CmaValidationError>();
            foreach (var error in errors.EnumerateArray()) {
                if (error.ValueKind != JsonValueKind.Object) continue;
                var name = Text(error, "name") ?? "invalid";
                string? locale = null;
                string? field = null;
                if (error.TryGetProperty("path", out var path) && path.ValueKind == JsonValueKind.Array) {
                    var parts = path.EnumerateArray()
                        .Select(part => part.ValueKind == JsonValueKind.String ? part.GetString() : part.ToString())
                        .ToList();
                    // Path ["fields","a","b"] gives locale "a" and field "b"; non-string parts
                    // keep their raw JSON text.
                    if (parts.Count >= 2 && parts[0] == "fields") {
                        locale = string.IsNullOrWhiteSpace(parts[1]) ? null : parts[1];
                        field = parts.Count >= 3 && !string.IsNullOrWhiteSpace(parts[2]) ? parts[2] : null;
                    }
                }
                // Explicit details text wins, then an unresolved-link sentence, else null.
                parsed.Add(new CmaValidationError(name, locale, field, Text(error, "details") ?? UnresolvedLinkSentence(error)));
            }
            return parsed.Count == 0 ? null : new CmaValidationFailedException(message, parsed);
        } catch (JsonException) {
            return null;
        }
    }

    private static string? UnresolvedLinkSentence(JsonElement error) {
        if (!error.TryGetProperty("link", out var link) || link.ValueKind != JsonValueKind.Object) return null;
        var id = Text(link, "id");
        if (id is null) return null;
        // A link with linkType "Asset" and id "x" reads "The link to asset 'x' cannot be
        // resolved"; a missing linkType defaults to entry.
        var symbol = Text(link, "linkType")?.ToLowerInvariant() ?? "entry";
        return $"The link to {symbol} '{id}' cannot be resolved";
    }

    private static string? Text(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString() : null;
}

using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The Umbraco structure log's WRITTEN FORMAT and its reading, owned by the provider.
/// </summary>
internal sealed record UmbracoStructureReplay(
    UmbracoStructureStep Step,
    Guid Document,
    string Locale,
    Guid? Parent = null,
    IReadOnlyList<Guid>? Order = null,
    string? Culture = null,
    string? Name = null,
    bool Published = false)
{
    /// <summary><c>umbs</c> is the revision of this datum's own field shapes.</summary>
    public const int Version = 1;

    /// <summary>Writes one token.</summary>
    public string Format()
    {
        // Field names here are the wire format read back by TryRead; renaming one makes older
        // tokens unreadable rather than misread.
        var token = new JsonObject
        {
            ["umbs"] = Version,
            ["step"] = Step.ToString(),
            ["document"] = Document.ToString("D"),
            ["locale"] = Locale,
            // The parent is always written, and null when the datum has none.
            ["parent"] = Parent?.ToString("D"),
        };

        if (Order is not null)
        {
            // Each id is written in "D" form so TryRead's Guid.TryParse accepts it; an empty list
            // still writes an empty array, which reads back as an empty order, not a missing one.
            token["order"] = new JsonArray(Order.Select(id => (JsonNode?)JsonValue.Create(id.ToString("D")))
                .ToArray());
        }

        // A RENAME carries its culture AND its name TOGETHER.
        if (Step is UmbracoStructureStep.Rename)
        {
            // Culture may be null here; it is still written, while a null or blank name makes the
            // token fail TryRead.
            token["culture"] = Culture;
            token["name"] = Name;
        }

        // Only true is written; an absent flag reads back as false, so the token stays shorter.
        if (Published)
        {
            token["published"] = true;
        }

        return token.ToJsonString();
    }

    /// <summary>
    /// Reads a datum of this revision. <c>null</c> unless all are true: the token is the
    /// CURRENT revision, the step belongs to the shared vocabulary, the document and every
    /// order id are GUIDs, the locale is present, a rename carries its name, and a place
    /// carries its order.
    /// </summary>
    public static UmbracoStructureReplay? TryRead(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        try
        {
            // A token of another revision, or one whose umbs is not a number, is declined rather
            // than read with the wrong field shapes.
            if (JsonNode.Parse(payload) is not JsonObject token || token["umbs"]?.GetValue<int>() != Version)
            {
                return null;
            }

            // Enum.TryParse also accepts numeric strings, so a step written as a number passes
            // this check.
            if (!Enum.TryParse(token["step"]?.GetValue<string>(), out UmbracoStructureStep step))
            {
                return null;
            }

            if (!Guid.TryParse(token["document"]?.GetValue<string>(), out var document) || document == Guid.Empty)
            {
                return null;
            }

            // An absent locale declines.
            var locale = token["locale"]?.GetValue<string>();

            if (string.IsNullOrWhiteSpace(locale))
            {
                return null;
            }

            // A malformed parent is read as no parent instead of declining the whole datum.
            Guid? parent = Guid.TryParse(token["parent"]?.GetValue<string>(), out var p) ? p : null;

            List<Guid>? order = null;
            if (token["order"] is JsonArray orderArray)
            {
                order = new List<Guid>();
                foreach (var item in orderArray)
                {
                    // One bad id declines the datum, since a partial order would reorder the wrong
                    // children.
                    if (!Guid.TryParse(item?.GetValue<string>(), out var id))
                    {
                        return null;
                    }

                    order.Add(id);
                }
            }

            var name = token["name"]?.GetValue<string>();

            // A rename is the ONE step that carries a NAME, so it alone needs one.
            if (step is UmbracoStructureStep.Rename && string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // A PLACE datum IS its order; without one it is not a place at all.
            if (step is UmbracoStructureStep.Place && order is null)
            {
                return null;
            }

            return new UmbracoStructureReplay(
                step, document, locale, parent, order,
                Culture: token["culture"]?.GetValue<string>(),
                Name: name,
                Published: token["published"]?.GetValue<bool>() ?? false);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}

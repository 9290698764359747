using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Mapping.RichText;

namespace Ixrovik.Contentful.Mapping.RichText;

/// <summary>
/// Entry point for mapping Contentful rich-text documents to and from the canonical HTML profile.
/// </summary>
public static class ContentfulRichText
{
    /// <summary>Whether every part of a rich-text document can be represented.</summary>
    public static RichTextCoverage Inspect(JsonElement document) => RichTextCoverageInspector.Inspect(document);

    /// <summary>Whether every part of a rich-text document, given as JSON text, can be represented.</summary>
    public static RichTextCoverage Inspect(string documentJson) => Inspect(RichTextJson.Parse(documentJson));

    /// <summary>Renders a covered Contentful rich-text document into the canonical HTML
    /// profile.</summary>
    /// <exception cref="RichTextNotRepresentableException">The value carries node, data or mark
    /// vocabulary outside the profile.</exception>
    public static string ToHtml(JsonElement document, string storeId)
        => CanonicalRichTextWriter.Render(document, storeId);

    /// <summary>Renders rich text when, and only when, every part of it can be carried; otherwise,
    /// and saying why, declines.</summary>
    public static bool TryToHtml(JsonElement document, string storeId, [NotNullWhen(true)] out string? html, out string? reason)
    {
        // The writer runs the same inspection again, so checking first here only turns its
        // exception into a returned reason.
        var coverage = Inspect(document);
        if (!coverage.IsCovered)
        {
            html = null;
            reason = coverage.Reason;
            return false;
        }

        // Coverage is already known here, so Render's own check cannot throw on content; a blank
        // storeId still throws.
        html = CanonicalRichTextWriter.Render(document, storeId);
        reason = null;
        return true;
    }

    /// <summary>Maps canonical rich text back into Contentful's persisted JSON model.</summary>
    /// <exception cref="RichTextNotRepresentableException">The value is not one of this profile's
    /// own output.</exception>
    public static JsonObject ToDocument(string html, string storeId) =>
        CanonicalRichTextParser.Parse(html, storeId);

    /// <summary>Maps canonical rich text back into Contentful's persisted JSON model when, and
    /// only when, it is one of this profile's own output.</summary>
    public static bool TryToDocument(string html, string storeId, [NotNullWhen(true)] out JsonObject? document, out string? reason)
    {
        // Only the not-representable exception becomes a reason; any other failure from the parser
        // still propagates.
        try
        {
            document = CanonicalRichTextParser.Parse(html, storeId);
            reason = null;
            return true;
        }
        catch (RichTextNotRepresentableException exception)
        {
            document = null;
            // The exception message is the reason, so parser messages double as user-facing
            // explanations.
            reason = exception.Message;
            return false;
        }
    }
}

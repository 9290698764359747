using Newtonsoft.Json;
using Ixrovik.Models;
using Ixrovik.Services;
using System.Text.RegularExpressions;

namespace Ixrovik.Agents;

/// <summary>
/// An agent's documents may refer to images among the agent's own documents
/// by URI (ixrovik-document:ID). These references are checked here.
/// </summary>
internal static class AgentDocumentImageReferences
{
    public const string Scheme = "ixrovik-document:";

    /// <summary>The most images one document shows.</summary>
    public const int MaxReferences = 20;

    /// <summary>The most image bytes one document embeds, counted in their
    /// base64-encoded size.</summary>
    public const long MaxEmbeddedBytes = 25 * 1024 * 1024;

    [PreserveNames]
    public sealed class Unresolved
    {
        [JsonProperty("reference")]
        public string Reference { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }
    }

    // Braces around the ID (ixrovik-document:{ID}) are allowed and are not
    // part of it; a reference inside CSS url(...) is marked as such.
    private static readonly Regex Reference = new(
        @"(?<css>url\(\s*(?:[""']|&quot;|&apos;|&#0*3[49];|&#x0*2[27];)?\s*)?ixrovik-document:\{?(?<id>[^\s""'()<>{}&;,\\]*)\}?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Each reference in a text once, in order, with whether it
    /// stands inside CSS url().</summary>
    private static List<Found> FindAll(string text)
    {
        var found = new List<Found>();
        if (string.IsNullOrEmpty(text) || text.IndexOf(Scheme, StringComparison.OrdinalIgnoreCase) < 0) return found;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in Reference.Matches(text))
        {
            string id = match.Groups["id"].Value;
            // Duplicates are compared ignoring case, so only the first spelling of an ID is kept
            // or reported.
            if (seen.Add(id)) found.Add(new Found(id, match.Groups["css"].Success));
        }
        return found;
    }

    /// <summary>The IDs referred to in a text, each once, in order.</summary>
    public static IReadOnlyList<string> Find(string text)
    {
        return FindAll(text).Select(found => found.Id).ToList();
    }

    /// <summary>Whether any unresolved reference stands inside CSS url().</summary>
    public static bool AnyCss(IReadOnlyList<Unresolved> unresolved)
    {
        // Relies on UnresolvedAsync marking CSS references with a leading "url(".
        return unresolved != null && unresolved.Any(entry => entry.Reference.StartsWith("url(", StringComparison.Ordinal));
    }

    public static bool IsImage(AgentDocument document)
    {
        return (document?.ContentType ?? string.Empty).Trim().StartsWith(
            "image/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The references in a text that can't be shown, each with a reason: not
    /// an ID, over the count, not one of this agent's documents, not a
    /// supported image, too large, or over the document's total.
    /// </summary>
    public static async Task<IReadOnlyList<Unresolved>> UnresolvedAsync(
        IAgentDocumentRepository documents, Guid agentId, string text)
    {
        List<Found> found = FindAll(text);
        if (found.Count == 0) return Array.Empty<Unresolved>();

        var unresolved = new List<Unresolved>();
        int shown = 0;
        long embedded = 0;
        foreach (Found candidate in found)
        {
            string reference = candidate.Id, reason = null;
            // Checked before the count limit, so a malformed ID never uses up a slot.
            if (!Guid.TryParse(reference, out Guid documentId))
                reason = "not an agent document ID";
            else if (shown >= MaxReferences)
                reason = $"a document shows at most {MaxReferences} images";
            else
            {
                AgentDocument document = await documents.GetDocumentByIdAsync(documentId);
                // The repository finds any ID, so ownership is checked here. A missing document
                // and another agent's document give the same reason.
                if (document == null || !AgentDocumentAccessPolicy.BelongsToAgent(agentId, document.AgentId))
                    reason = "no document of this agent has this ID";
                else if (AgentDocumentRasterImages.Sniff(document.FileContent) == null)
                    reason = "'" + AgentDocumentFormats.Quote(document.FileName) + "' is not a PNG, JPEG, GIF or WebP image";
                else if (document.FileContent.Length > AgentDocumentRasterImages.MaxImageBytes)
                    reason = "'" + AgentDocumentFormats.Quote(document.FileName) + "' is larger than 5 MB";
                else
                {
                    // Its size once base64-encoded.
                    long encoded = (document.FileContent.Length + 2) / 3 * 4;
                    // The total counts only images that pass, so a rejected image leaves room for
                    // later ones.
                    if (embedded + encoded > MaxEmbeddedBytes)
                        reason = "the document's images would exceed 25 MB";
                    else
                    {
                        shown++;
                        embedded += encoded;
                    }
                }
            }
            if (reason != null)
            {
                // Reported text is quoted and rebuilt without braces.
                string clean = Scheme + AgentDocumentFormats.Quote(reference);
                unresolved.Add(new Unresolved
                {
                    Reference = candidate.Css ? "url(" + clean + ")" : clean,
                    Reason = reason
                });
            }
        }
        return unresolved;
    }

    private readonly struct Found(string id, bool css)
    {
        /// <summary>The ID, without braces.</summary>
        public string Id { get; } = id;

        /// <summary>Whether it is written inside CSS url().</summary>
        public bool Css { get; } = css;
    }
}

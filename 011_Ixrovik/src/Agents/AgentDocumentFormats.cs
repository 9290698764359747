using Ixrovik.Agents;
using System.IO;

namespace Ixrovik.Agents;

/// <summary>
/// An agent's documents: the formats it may write in, and how files relate to
/// formats.
/// </summary>
internal static class AgentDocumentFormats
{
    /// <summary>Markdown.</summary>
    public const string Markdown = "markdown";

    /// <summary>HTML.</summary>
    public const string Html = "html";

    /// <summary>Without the extension.</summary>
    private const int MaxFileNameLength = 120;

    /// <summary>
    /// Returns the canonical lower-case format name, or null for anything else; null, blank and
    /// unknown input all give null.
    /// </summary>
    public static string Parse(string format)
    {
        string normalised = (format ?? string.Empty).Trim().ToLowerInvariant();
        return normalised is Markdown or Html ? normalised : null;
    }

    /// <summary>
    /// Any format other than HTML, null included, is treated as Markdown.
    /// </summary>
    public static string ContentTypeOf(string format) => format is Html ? "text/html" : "text/markdown";

    public static string ExtensionOf(string format) => format is Html ? ".html" : ".md";

    /// <summary>
    /// The format a file is in, by its content type or else by its extension;
    /// or null when it is neither Markdown nor HTML.
    /// MIME parameters (charset, boundary) are ignored.
    /// </summary>
    public static string FormatOf(string contentType, string fileName)
    {
        string mime = (contentType ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant();
        if (mime is "text/markdown" or "text/x-markdown") return Markdown;
        if (mime is "text/html") return Html;

        string extension = (Path.GetExtension(fileName ?? string.Empty) ?? string.Empty).ToLowerInvariant();
        if (extension is ".md" or ".markdown") return Markdown;
        if (extension is ".html" or ".htm") return Html;
        return null;
    }

    /// <summary>
    /// Builds a bare file name: only letters, digits, '-', '_' and '.' survive, whitespace becomes
    /// '-'. For example "Q3 Report.md" gives "Q3-Report" plus the format's extension.
    /// </summary>
    public static string FileNameFor(string title, string fileName, string format)
    {
        // A given file name wins over the title; directories are dropped.
        string name = string.IsNullOrWhiteSpace(fileName) ? title : fileName;
        name = (name ?? string.Empty).Replace('\\', '/');
        // Keeps only the text after the last separator, so "a/b\\c.md" becomes "c.md" and no path
        // reaches the name.
        name = name[(name.LastIndexOf('/') + 1)..].Trim();

        string knownExtension = (Path.GetExtension(name) ?? string.Empty).ToLowerInvariant();
        // Strips a known document extension so the format's own extension is not doubled, as in
        // "notes.md.html".
        if (knownExtension is ".md" or ".markdown" or ".html" or ".htm" or ".txt")
            name = name[..^knownExtension.Length];

        var sb = new System.Text.StringBuilder(name.Length);
        foreach (char c in name)
        {
            if (char.IsLetterOrDigit(c) || c is '-' or '_' or '.') sb.Append(c);
            else if (char.IsWhiteSpace(c)) sb.Append('-');
        }
        string stem = sb.ToString();
        while (stem.Contains("--")) stem = stem.Replace("--", "-");
        // Runs of '-' are collapsed first, so trimming leaves no separator at either end.
        stem = stem.Trim('-', '.', '_');
        // Trimmed again after the cut so the stem does not end in a separator.
        if (stem.Length > MaxFileNameLength) stem = stem[..MaxFileNameLength].TrimEnd('-', '.', '_');
        // Used when nothing usable remains, such as a title made only of punctuation.
        if (stem.Length == 0) stem = "document";
        return stem + ExtensionOf(format);
    }

    /// <summary>
    /// Adds content to a document. Content added inside an HTML document
    /// belongs inside its body; anything else is a separate passage. The
    /// match is anchored at the end: "</body>" can also occur inside a string
    /// of JavaScript.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ClosingBody =
        new(
            @"</body\s*>\s*(</html\s*>\s*)?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static string Append(string content, string addition, string format)
    {
        content ??= string.Empty;
        addition ??= string.Empty;

        // Inserted before the closing body tag when one ends the document; otherwise added on a
        // new line.
        if (format == Html)
        {
            var hit = ClosingBody.Match(content);
            return hit.Success
                ? content[..hit.Index] + addition + "\n" + content[hit.Index..]
                : content + (content.Length != 0 && !content.EndsWith("\n", System.StringComparison.Ordinal) ? "\n" : string.Empty) + addition;
        }
        // Markdown passages are separated by one blank line; blank content is replaced outright.
        return content.Trim().Length == 0 ? addition : content.TrimEnd('\r', '\n') + "\n\n" + addition;
    }

    /// <summary>How many places a passage occurs in a document.</summary>
    public static int Occurrences(string text, string find)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(find)) return 0;
        int count = 0;
        for (int at = text.IndexOf(find, System.StringComparison.Ordinal);
             at >= 0;
             at = text.IndexOf(find, at + 1, System.StringComparison.Ordinal))
            count++;
        return count;
    }

    /// <summary>
    /// Text to quote back in a message: control characters become spaces,
    /// and text longer than 60 characters is cut short.
    /// </summary>
    public static string Quote(string text)
    {
        string safe = new string(
            (text ?? string.Empty).Select(
                character => char.IsControl(character) ? ' ' : character).ToArray()).Trim();
        // 57 characters plus "..." keeps the result at exactly 60.
        return safe.Length > 60 ? safe[..57] + "..." : safe;
    }
}

using System.Net;
using System.Text.RegularExpressions;

namespace Ixrovik.Markup;

/// <summary>
/// The one test for markup that would run in a browser: a script element, an event-handler attribute on a tag, or
/// a script address (<c>javascript:</c>, <c>vbscript:</c>) in a tag's attribute. Character references are decoded
/// first, so a spelled-out script address is found as well.
/// </summary>
public static class ExecutableMarkup
{
    private static readonly Regex Script = new(@"<\s*script\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex EventHandler = new(@"<[a-z][^>]*?[\s/""'](on[a-z]+)\s*=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ScriptAddress = new(@"<[a-z][^>]*?=\s*[""']?\s*(javascript|vbscript)\s*:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>What the value holds that would run, the first such fragment in the value; null when nothing would.</summary>
    public static string? Find(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        var text = WebUtility.HtmlDecode(value);

        Match? first = null;
        string? found = null;
        foreach (var (pattern, describe) in new (Regex, Func<Match, string>)[]
                 {
                     (Script, _ => "a <script> element"),
                     (EventHandler, match => "an event-handler attribute (" + match.Groups[1].Value.ToLowerInvariant() + ")"),
                     (ScriptAddress, match => "a " + match.Groups[1].Value.ToLowerInvariant() + ": address"),
                 })
        {
            var match = pattern.Match(text);
            if (match.Success && (first == null || match.Index < first.Index))
            {
                first = match;
                found = describe(match);
            }
        }

        return found;
    }

    /// <summary>Whether the value holds markup that would run.</summary>
    public static bool Contains(string? value) => Find(value) != null;

    /// <summary>The refusal a store gives for a value holding <paramref name="finding"/>.</summary>
    public static string StoreRefusal(string finding)
        => "The value holds " + finding + "; executable content is not written to the store.";
}

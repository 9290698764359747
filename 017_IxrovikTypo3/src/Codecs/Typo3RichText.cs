using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Ixrovik.Content.Contracts;
using Ixrovik.Typo3.Protocol;

namespace Ixrovik.Typo3.Codecs;

// TYPO3's rich text is HTML whose links name pages and files as t3://page?uid=… and t3://file?uid=…. Canonically each such link names the item by its id (ixrovik:entry/… or ixrovik:asset/…); everything else in the markup stays exactly as TYPO3 stored it.
internal static class Typo3RichText
{
    internal const string LinkReason =
        "This TYPO3 text links to something Ixrovik does not name (a record, a folder, or a page link with parameters); it is shown read-only. Edit it in TYPO3.";
    internal const string ScriptReason =
        "This TYPO3 text holds content a page would run (a script, an event handler or a javascript: link); Ixrovik never writes such text, so it is shown read-only. Edit it in TYPO3.";

    static readonly Regex Href = new("""(?<lead>\bhref\s*=\s*)(?<quote>["'])(?<value>.*?)\k<quote>""",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
    static readonly Regex FileUid = new("""\bdata-htmlarea-file-uid\s*=\s*["']?(?<uid>[0-9]+)""",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Script = new("""<\s*script\b""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Handler = new("""<[^>]*\s on[a-z]+\s*=""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.IgnorePatternWhitespace);
    static readonly Regex ScriptUrl = new("""\b(?:href|src|action|formaction)\s*=\s*["']?\s*javascript:""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static Typo3ValueRead Read(string stored, string storeId, Func<RecordAddress, Guid?> bound)
    {
        if (ExecutableIn(stored) is not null)
            return Typo3ValueRead.Refused(ScriptReason);
        string refusal = null;
        string canonical = Href.Replace(stored, match =>
        {
            string value = WebUtility.HtmlDecode(match.Groups["value"].Value);
            if (refusal is not null || !value.StartsWith("t3://", StringComparison.Ordinal))
                return match.Value;
            if (TargetOf(value) is not { } target)
            {
                refusal = LinkReason;
                return match.Value;
            }
            if (bound(target) is not { } id)
            {
                refusal = Typo3ValueCodec.UnboundTargetReason;
                return match.Value;
            }
            var reference = new ContentReferenceValue(storeId, id.ToString("D"),
                target.Table == "sys_file" ? ContentReferenceKind.Asset : ContentReferenceKind.Entry);
            return match.Groups["lead"].Value + match.Groups["quote"].Value + reference.Format() + match.Groups["quote"].Value;
        });
        return refusal is null ? Typo3ValueRead.Of(canonical) : Typo3ValueRead.Refused(refusal);
    }

    // The pages and files a stored text links to, and the files its images show.
    public static IEnumerable<RecordAddress> TargetsOf(string stored)
    {
        if (string.IsNullOrEmpty(stored))
            yield break;
        foreach (Match match in Href.Matches(stored))
            if (TargetOf(WebUtility.HtmlDecode(match.Groups["value"].Value)) is { } target)
                yield return target;
        foreach (Match match in FileUid.Matches(stored))
            if (long.TryParse(match.Groups["uid"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out long uid) && RecordAddress.IsUid(uid))
                yield return RecordAddress.Of("sys_file", uid);
    }

    // The stored text of a canonical one: each item reference back to its t3:// link; null when a reference names no page or file this store knows.
    public static string Write(string canonical, Func<ContentReferenceValue, RecordAddress> address)
    {
        bool unknown = false;
        string stored = Href.Replace(canonical, match =>
        {
            string value = WebUtility.HtmlDecode(match.Groups["value"].Value);
            if (unknown || !ContentReferenceValue.LooksLikeReference(value))
                return match.Value;
            if (!ContentReferenceValue.TryParse(value, out ContentReferenceValue reference) || address(reference) is not { } target
                || target.Table != (reference.Kind == ContentReferenceKind.Asset ? "sys_file" : "pages"))
            {
                unknown = true;
                return match.Value;
            }
            string link = (target.Table == "sys_file" ? "t3://file?uid=" : "t3://page?uid=") + target.Uid.ToString(CultureInfo.InvariantCulture);
            return match.Groups["lead"].Value + match.Groups["quote"].Value + link + match.Groups["quote"].Value;
        });
        return unknown ? null : stored;
    }

    // What in a text a page would run, named for a sentence; null when it holds nothing of the kind.
    public static string ExecutableIn(string text)
    {
        if (string.IsNullOrEmpty(text))
            return null;
        if (Script.IsMatch(text))
            return "a script";
        if (Handler.IsMatch(text))
            return "an event handler";
        if (ScriptUrl.IsMatch(text))
            return "a javascript: link";
        return null;
    }

    // The page or file one t3:// link names: exactly uid=N, nothing else.
    static RecordAddress TargetOf(string link)
    {
        string table = link.StartsWith("t3://page?uid=", StringComparison.Ordinal) ? "pages"
            : link.StartsWith("t3://file?uid=", StringComparison.Ordinal) ? "sys_file"
            : null;
        if (table is null)
            return null;
        // The address grammar refuses signs, leading zeros and anything after the number.
        return RecordAddress.TryParse(table + ":" + link["t3://page?uid=".Length..], out RecordAddress address) ? address : null;
    }
}

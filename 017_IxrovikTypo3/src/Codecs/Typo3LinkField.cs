using System;
using System.Globalization;
using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;
using Ixrovik.Typo3.Protocol;

namespace Ixrovik.Typo3.Codecs;

// A TYPO3 link field (TCA type "link") holds one typolink: a page (t3://page?uid=…), a file (t3://file?uid=…), a web address, or a mail address, followed by its attributes. It reads as Ixrovik's canonical link, the page or file named by its item id.
internal static class Typo3LinkField
{
    internal const string UnreadableReason =
        "This TYPO3 link is not one Ixrovik reads (a page, a file, a web or a mail address); it is shown read-only. Edit it in TYPO3.";
    internal const string ScriptReason =
        "This TYPO3 link runs script when followed; Ixrovik never writes such a link, so it is shown read-only. Edit it in TYPO3.";

    const string PagePrefix = "t3://page?";
    const string FilePrefix = "t3://file?";
    const string UrlPrefix = "t3://url?";

    // The kinds and parts a typolink keeps: a target (window), a class, a title, additional parameters (query), a rel and, on a page link, the content anchor.
    public static ContentLinkParts Parts { get; } = new(
        ["entry", "asset", "web"],
        ContentLinkPart.Window | ContentLinkPart.Class | ContentLinkPart.Title | ContentLinkPart.Query | ContentLinkPart.Rel | ContentLinkPart.Anchor);

    public static Typo3ValueRead Read(string stored, string storeId, Func<RecordAddress, Guid?> bound)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return Typo3ValueRead.Empty;
        Typo3TypoLink link = Typo3TypoLink.Decode(stored);
        if (link is null)
            return Typo3ValueRead.Refused(UnreadableReason);
        string url = link.Url;
        if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            return Typo3ValueRead.Refused(ScriptReason);

        string type;
        ContentReferenceValue reference = null;
        string address = null;
        string anchor = null;
        if (TargetOf(url) is { } target)
        {
            // A page or file the mount shows by no id (its identity conflicts) cannot be named.
            if (bound(target) is not { } id)
                return Typo3ValueRead.Refused(Typo3ValueCodec.UnboundTargetReason);
            bool file = target.Table == "sys_file";
            type = file ? "asset" : "entry";
            reference = new ContentReferenceValue(storeId, id.ToString("D"), file ? ContentReferenceKind.Asset : ContentReferenceKind.Entry);
            int hash = url.IndexOf('#');
            anchor = !file && hash >= 0 && hash < url.Length - 1 ? url[(hash + 1)..] : null;
        }
        else if (url.StartsWith(UrlPrefix, StringComparison.Ordinal))
        {
            type = "external";
            address = Query(url[UrlPrefix.Length..], "url");
            if (string.IsNullOrEmpty(address))
                return Typo3ValueRead.Refused(UnreadableReason);
        }
        else if (url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            type = "mailto";
            address = url;
        }
        else if (Uri.TryCreate(url, UriKind.Absolute, out Uri web) && (web.Scheme == Uri.UriSchemeHttp || web.Scheme == Uri.UriSchemeHttps))
        {
            type = "external";
            address = url;
        }
        else
        {
            // Record links, folders, phone numbers and bare page numbers are not read.
            return Typo3ValueRead.Refused(UnreadableReason);
        }

        return Typo3ValueRead.Of(CanonicalFieldValues.FormatLink(new CanonicalLink(
            type, reference, address, anchor, link.AdditionalParams, null, link.Title, link.Target, link.Rel, link.Class)));
    }

    // The page or file a stored typolink names, or null when it names neither.
    public static RecordAddress TargetOf(string stored)
    {
        string url = Typo3TypoLink.Decode(stored)?.Url;
        if (url is null)
            return null;
        string table = url.StartsWith(PagePrefix, StringComparison.Ordinal) ? "pages"
            : url.StartsWith(FilePrefix, StringComparison.Ordinal) ? "sys_file"
            : null;
        if (table is null)
            return null;
        string query = url[PagePrefix.Length..];
        int hash = query.IndexOf('#');
        if (hash >= 0)
            query = query[..hash];
        return long.TryParse(Query(query, "uid"), NumberStyles.None, CultureInfo.InvariantCulture, out long uid) && RecordAddress.IsUid(uid)
            ? RecordAddress.Of(table, uid)
            : null;
    }

    // The stored typolink of a canonical link, the page or file named through address; null when the link names nothing TYPO3 can store.
    public static string Write(CanonicalLink link, Func<ContentReferenceValue, RecordAddress> address)
    {
        string url;
        switch (link.Type)
        {
            case "entry" or "asset" when link.Reference is { } reference && address(reference) is { } target
                && target.Table == (link.Type == "asset" ? "sys_file" : "pages"):
                url = (link.Type == "asset" ? FilePrefix : PagePrefix) + "uid=" + target.Uid.ToString(CultureInfo.InvariantCulture)
                    + (link.Type == "entry" && link.Anchor is { } anchor ? "#" + anchor : "");
                break;
            case "external" when Uri.TryCreate(link.Url, UriKind.Absolute, out Uri web) && (web.Scheme == Uri.UriSchemeHttp || web.Scheme == Uri.UriSchemeHttps):
                url = link.Url;
                break;
            case "mailto" when link.Url is { } mail && mail.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase):
                url = mail;
                break;
            default:
                return null;
        }
        return new Typo3TypoLink(url, link.Window, link.CssClass, link.Title, link.Query, link.Rel).Encode();
    }

    // One parameter of a query string, unescaped; null when the query holds none.
    static string Query(string query, string name)
    {
        foreach (string pair in query.Split('&'))
        {
            int equals = pair.IndexOf('=');
            if (equals > 0 && pair[..equals] == name)
                return Uri.UnescapeDataString(pair[(equals + 1)..]);
        }
        return null;
    }
}

using System;
using System.Collections.Generic;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Canvas;

/// <summary>
/// The parameter names a host supplies in its render request regardless of item kind, naming which item, language
/// version, version, site and date stand there for a request.
/// </summary>
public sealed class RenderRequestParameters
{
    /// <summary>
    /// All five names must be non-blank, because the host relies on each parameter being named.
    /// </summary>
    public RenderRequestParameters(string item, string locale, string version, string site, string date)
    {
        Item = Required(item, nameof(item));
        Locale = Required(locale, nameof(locale));
        Version = Required(version, nameof(version));
        Site = Required(site, nameof(site));
        Date = Required(date, nameof(date));
    }

    public string Item { get; }

    public string Locale { get; }

    public string Version { get; }

    public string Site { get; }

    public string Date { get; }

    private static string Required(string value, string name)
        => string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A render parameter name is required.", name) : value;
}

/// <summary>
/// Two host suffixes that may face the same item's published renders and the editing surface's own authoring space.
/// </summary>
public sealed class EditingHostOriginAlignment
{
    public EditingHostOriginAlignment(string renderHostSuffix, string editorHostSuffix)
    {
        RenderHostSuffix = string.IsNullOrWhiteSpace(renderHostSuffix) ? throw new ArgumentException("A host suffix is required.", nameof(renderHostSuffix)) : renderHostSuffix;
        EditorHostSuffix = string.IsNullOrWhiteSpace(editorHostSuffix) ? throw new ArgumentException("A host suffix is required.", nameof(editorHostSuffix)) : editorHostSuffix;
    }

    public string RenderHostSuffix { get; }

    public string EditorHostSuffix { get; }
}

/// <summary>
/// The parameter names and date format a host supplies in its render request regardless of item kind.
/// <paramref name="originAlignments"/> marks host forms the host speaks as the same address. <paramref name="loginPaths"/>
/// are the request paths that open a login, each a local path starting with a single "/".
/// </summary>
public sealed class RenderRequestConvention
{
    public RenderRequestConvention(RenderRequestParameters parameters, RenderRequestDateFormat dateFormat, string routeRootSegment = null, IReadOnlyList<EditingHostOriginAlignment> originAlignments = null, IReadOnlyList<string> loginPaths = null)
    {
        Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        DateFormat = dateFormat;
        // A blank route root becomes null, so null is the only "none" value.
        RouteRootSegment = string.IsNullOrWhiteSpace(routeRootSegment) ? null : routeRootSegment;
        OriginAlignments = originAlignments ?? Array.Empty<EditingHostOriginAlignment>();
        var loginList = new List<string>();
        foreach (var path in loginPaths ?? Array.Empty<string>())
        {
            // The path must start with "/" but not "//", since "//host/path" is a scheme-relative
            // URL to another host rather than a local path. One bad entry rejects the whole list.
            if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("/", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            {
                throw new ArgumentException("A login path is a local path starting with a single '/'.", nameof(loginPaths));
            }

            loginList.Add(path);
        }

        // The list is copied, so later changes to the caller's list do not reach the convention.
        LoginPaths = loginList;
    }

    /// <summary>
    /// The neutral parameter names: lower-case parameters with no separators and ISO 8601 dates.
    /// </summary>
    public static RenderRequestConvention Neutral { get; } = new(
        new RenderRequestParameters("itemid", "lang", "version", "site", "date"),
        RenderRequestDateFormat.Iso8601);

    public RenderRequestParameters Parameters { get; }

    public RenderRequestDateFormat DateFormat { get; }

    public string RouteRootSegment { get; }

    public IReadOnlyList<EditingHostOriginAlignment> OriginAlignments { get; }

    public IReadOnlyList<string> LoginPaths { get; }
}

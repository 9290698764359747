/*
 * Covers RenderingHostPublishedUrl.Of, which builds a page's public address from a host's origin
 * and route template and adds a warning when it cannot. It also covers the
 * EditingHostResolverUtilities helpers that accept and normalize application URLs.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Content.Contracts;
using Ixrovik.UrlProviders;
using Xunit;

namespace Ixrovik.Tests.Operations;

public class PublishedAddressTests
{
    /// <summary>
    /// The page language "en" fills the {lang} token.
    /// </summary>
    private static readonly ContentRef Page = new("master", Guid.NewGuid(), "en", VersionSelector.Current);

    private static EditingHostSelection Host(string route) => new()
    {
        Name = "site",
        PublicOrigin = "https://www.example.com/",
        Route = route
    };

    [Fact]
    public void ThePublishedAddressIsTheOriginPlusTheExpandedRoute()
    {
        var warnings = new List<string>();

        // The origin's trailing slash and the route's leading slash yield a single slash in the
        // result. The lookup callback fills {field:slug}.
        var url = RenderingHostPublishedUrl.Of(Host("/{lang}/{field:slug}"), Page, key => key == "slug" ? "about" : null, warnings);

        Assert.Equal("https://www.example.com/en/about", url);
        Assert.Empty(warnings);
    }

    [Fact]
    public void AHostWithoutARouteOrAPageWithoutARouteValueGetsNoAddressButAWarning()
    {
        var warnings = new List<string>();

        // Each null result adds one warning: the first names the missing route, the second the
        // slug field that has no value.
        Assert.Null(RenderingHostPublishedUrl.Of(Host(null), Page, _ => "about", warnings));
        Assert.Null(RenderingHostPublishedUrl.Of(Host("/{field:slug}"), Page, _ => null, warnings));

        Assert.Equal(2, warnings.Count);
        Assert.Contains("no route", warnings[0]);
        Assert.Contains("slug", warnings[1]);
    }

    [Fact]
    public void OnlyAbsoluteHttpAddressesAreApplicationUrlsAndTheirPathIsKeptWithoutQueryOrTrailingSlash()
    {
        Assert.False(EditingHostResolverUtilities.TryCreateApplicationUri("ftp://host/app", out _));
        Assert.False(EditingHostResolverUtilities.TryCreateApplicationUri("/app", out _));
        // Surrounding spaces are trimmed, and normalizing drops the query and the trailing slash.
        Assert.True(EditingHostResolverUtilities.TryCreateApplicationUri("  https://host/app/?x=1 ", out var uri));

        Assert.Equal("https://host/app", EditingHostResolverUtilities.NormalizeApplicationUrl(uri));
    }
}

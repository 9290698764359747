using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Links;

/// <summary>Inverts Sitecore's internal <c>-/link</c> URL to its canonical target — owned by the native Sitecore behaviour.</summary>
public interface IRenderedLinkExtension : IContentExtension
{
    /// <summary>The canonical path of an internal <c>-/link</c> href — <c>null</c> when the input isn't a recognised internal link shape.</summary>
    string? CanonicalLinkOf(string? renderedHref);
}

/// <summary>Renders abstract link place names to CMS URLs.</summary>
public interface ILinkUrlExtension : IContentExtension
{
    /// <summary>The CMS address of one abstract link place.</summary>
    string? UrlOf(string place);
}

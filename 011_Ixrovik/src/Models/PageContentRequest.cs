/*
 * Selects page content by item Guid and language name; a missing id binds as Guid.Empty.
 */
#nullable disable
using System;

namespace Ixrovik.Models;

/// <summary>Request body for <c>/api/sitecore/PageEditor/PageContent</c>.</summary>
[PreserveNames]
public class PageContentRequest
{
    public Guid ItemId { get; set; }
    public string Language { get; set; }
}

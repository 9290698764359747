/*
 * Carries the inputs for a page lookup, which are store, host, path or item id, language, version
 * and site name. It also carries the resolved result, which pairs a site with a contract row.
 */
using System;
using Ixrovik.Content;
using Ixrovik.Operations;
using Ixrovik.Sites;

namespace Ixrovik;

public class ResolvedPage
{
    public ResolvedPage(SiteDescriptor site, ContractRow row)
    {
        Row = row;
        Site = site;
    }

    public ContractRow Row { get; }
    /// <summary>
    /// Row is fixed at construction, but Site and PathRefusal can be reassigned afterwards.
    /// </summary>
    public SiteDescriptor Site { get; set; }
    public Content.Contracts.ContentPathRefusal PathRefusal { get; set; }
}

public class ResolvePageRequest
{
    public string Store { get; set; }
    public string Host { get; set; }
    public string Path { get; set; }
    public Guid? ItemId { get; set; }
    public string Language { get; set; }
    public int? Version { get; set; }
    public string SiteName { get; set; }
}

/*
 * Request and response shapes for editing public site definitions. The save request carries a root
 * item, languages and optional analytics identifiers, and the delete request is keyed by Id alone.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Models;

[PreserveNames]
public class PublicSiteDto
{
    public string? Origin { get; set; }
    public string Source { get; set; }
    public string? SiteName { get; set; }
    public string? RootPath { get; set; }
    public List<string> Warnings { get; set; } = new();
}

[PreserveNames]
public class SavePublicSiteRequest
{
    /// <summary>
    /// Nullable, so a missing Id and an explicit null both arrive as null.
    /// </summary>
    public Guid? Id { get; set; }
    public string? Name { get; set; }
    public string? Store { get; set; }
    /// <summary>
    /// A plain Guid, so an omitted value deserializes as Guid.Empty rather than null.
    /// </summary>
    public Guid RootItemId { get; set; }
    public List<string> Languages { get; set; } = new();
    public string? Origin { get; set; }
    public string? Ga4PropertyId { get; set; }
    public string? Ga4HostName { get; set; }
    public string? Ga4StreamId { get; set; }
    public string? SearchConsoleProperty { get; set; }
    public string? ClarityProjectId { get; set; }
}

[PreserveNames]
public class DeletePublicSiteRequest
{
    public Guid Id { get; set; }
}

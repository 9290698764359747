/*
 * Response shapes for listing public sites. PublicSitesResponse pairs stored entries, each with an
 * Id, a root item and a list of languages, with effective sites that each carry a single language,
 * plus an optional environment override.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Models;

[PreserveNames]
public class PublicSiteEntryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string? Store { get; set; }
    public Guid RootItemId { get; set; }
    public string RootPath { get; set; }
    public string RootDisplayName { get; set; }
    public IReadOnlyList<string> Languages { get; set; }
    public string? Origin { get; set; }
    public string? Ga4PropertyId { get; set; }
    public string? Ga4HostName { get; set; }
    public string? Ga4StreamId { get; set; }
    public string? SearchConsoleProperty { get; set; }
    public string? ClarityProjectId { get; set; }
    /// <summary>
    /// Unlike EffectivePublicSiteDto.Warnings, this list has no initializer, so it stays null until
    /// something assigns it.
    /// </summary>
    public List<string> Warnings { get; set; }
}

[PreserveNames]
public class EffectivePublicSiteDto
{
    public string SiteName { get; set; }
    public string RootPath { get; set; }
    public string? StartPath { get; set; }
    /// <summary>
    /// A single language string, where PublicSiteEntryDto keeps a whole list of them.
    /// </summary>
    public string Language { get; set; }
    public bool IsDefaultLanguage { get; set; }
    public string? Database { get; set; }
    public bool IsPublishingTarget { get; set; }
    public string? Origin { get; set; }
    public string Source { get; set; }
    /// <summary>
    /// Optional canonical URL for user-facing display, for example in the sites dropdown.
    /// </summary>
    public string? SampleUrl { get; set; }
    public List<string> Warnings { get; set; } = new();
}

[PreserveNames]
public class PublicSitesResponse
{
    public List<PublicSiteEntryDto> Entries { get; set; }
    public List<EffectivePublicSiteDto> Sites { get; set; }
    public string? EnvironmentOverride { get; set; }
}

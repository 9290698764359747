/*
 * Result of resolving a page: the page item, its site, component-provider settings, edit and
 * preview URLs, and optionally the rendering host, published URL, public site and render context.
 * RenderContextDto.Of builds the render context from a RenderRequestConvention by copying its
 * request parameters, date format, route root segment, origin alignments and login paths into
 * plain, serializable DTOs. SystemStatus and StatusMessage report string-coded messages and
 * whether settings exist.
 */
using Ixrovik.Operations;
using System;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class ResolvePageResult
    {
        public ItemDescriptor PageItem { get; set; }
        public SiteDto Site { get; set; }
        public Ixrovik.ComponentProviders.ComponentsProviderSettings ComponentsProviderSettings { get; set; }
        public string EditUrl { get; set; }
        public string PreviewUrl { get; set; }
        public RenderingHostDto? RenderingHost { get; set; }

        /// <summary>
        /// The names list and the ids list are separate nullable lists; nothing here ties them to
        /// each other or to EditUrl.
        /// </summary>
        public System.Collections.Generic.List<string>? EditUrlFieldNames { get; set; }

        public System.Collections.Generic.List<string>? EditUrlFieldIds { get; set; }

        public string? PublishedUrl { get; set; }

        public PublicSiteDto? PublicSite { get; set; }

        public RenderContextDto? RenderContext { get; set; }
    }

    [PreserveNames]
    public class RenderContextDto
    {
        public RenderParametersDto Parameters { get; set; }
        public string DateFormat { get; set; }
        public string RouteRootSegment { get; set; }
        public System.Collections.Generic.List<OriginAlignmentDto> OriginAlignments { get; set; }
        public System.Collections.Generic.List<string> LoginPaths { get; set; }

        /// <summary>
        /// Builds a new DTO every time and never hands back the convention's own collections, so
        /// changing the result does not change the convention.
        /// </summary>
        public static RenderContextDto Of(Ixrovik.Extensions.Canvas.RenderRequestConvention convention)
        {
            // A null convention falls back to RenderRequestConvention.Neutral, so callers can pass
            // null and still get a fully populated context.
            convention = convention ?? Ixrovik.Extensions.Canvas.RenderRequestConvention.Neutral;
            var alignments = new System.Collections.Generic.List<OriginAlignmentDto>();
            // Copies each alignment into a new OriginAlignmentDto and keeps their order; a null
            // OriginAlignments collection would throw here, because foreach over null raises
            // NullReferenceException.
            foreach (var a in convention.OriginAlignments)
            {
                alignments.Add(new OriginAlignmentDto
                {
                    RenderHostSuffix = a.RenderHostSuffix,
                    EditorHostSuffix = a.EditorHostSuffix
                });
            }

            // Only RenderRequestDateFormat.CompactUtc maps to "compact-utc"; every other value
            // becomes "iso8601". LoginPaths is copied through the List<string> constructor, which
            // throws ArgumentNullException when the source is null.
            return new RenderContextDto
            {
                Parameters = new RenderParametersDto
                {
                    Item = convention.Parameters.Item,
                    Locale = convention.Parameters.Locale,
                    Version = convention.Parameters.Version,
                    Site = convention.Parameters.Site,
                    Date = convention.Parameters.Date
                },
                DateFormat = convention.DateFormat == Ixrovik.Extensions.Canvas.RenderRequestDateFormat.CompactUtc
                    ? "compact-utc"
                    : "iso8601",
                RouteRootSegment = convention.RouteRootSegment,
                OriginAlignments = alignments,
                LoginPaths = new System.Collections.Generic.List<string>(convention.LoginPaths)
            };
        }
    }

    [PreserveNames]
    public class RenderParametersDto
    {
        public string Item { get; set; }
        public string Locale { get; set; }
        public string Version { get; set; }
        public string Site { get; set; }
        public string Date { get; set; }
    }

    [PreserveNames]
    public class OriginAlignmentDto
    {
        public string RenderHostSuffix { get; set; }
        public string EditorHostSuffix { get; set; }
    }

    [PreserveNames]
    public class StatusMessage
    {
        public string Message { get; set; }
        public string Code { get; set; }
        public string Severity { get; set; }
    }

    [PreserveNames]
    public class SystemStatus
    {
        /// <summary>
        /// Messages has no initializer and stays null unless the producer sets it.
        /// </summary>
        public System.Collections.Generic.List<StatusMessage> Messages { get; set; }
        public bool SettingsExist { get; set; }
    }
}

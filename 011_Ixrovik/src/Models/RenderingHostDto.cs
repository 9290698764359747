/*
 * Describes a rendering host by name, its application, endpoint and configuration URLs, where the
 * settings came from, and an optional list of warning messages. Every member is nullable.
 */
using System.Collections.Generic;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class RenderingHostDto
    {
        public string? Name { get; set; }
        public string? ApplicationUrl { get; set; }
        public string? EndpointUrl { get; set; }
        public string? ConfigurationUrl { get; set; }

        public string? Source { get; set; }

        public List<string>? Warnings { get; set; }
    }
}

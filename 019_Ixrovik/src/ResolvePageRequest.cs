/*
 * Carries the values used to find a page; ItemId and Version are nullable so either may be left
 * out.
 */
using System;

namespace Ixrovik
{
    public class ResolvePageRequest
    {
        public string Host { get; set; }
        public string Path { get; set; }
        public Guid? ItemId { get; set; }
        public string Language { get; set; }
        public int? Version { get; set; }
        public string SiteName { get; set; }
    }
}

using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Analytics.Clarity
{
    /// <summary>One Clarity Data Export answer for a project: each metric's rows, one row per URL.</summary>
    public class ClarityExport
    {
        /// <summary>The number of days (1 to 3) the export covers, counted back from the call.</summary>
        public int Days { get; set; }

        public DateTime FetchedAtUtc { get; set; }

        /// <summary>Rows by metric name ("Traffic", "ScrollDepth", "RageClickCount", ...); each row carries a
        /// "URL" field and the metric's own fields as Clarity sent them.</summary>
        public Dictionary<string, List<JObject>> Metrics { get; set; } = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
    }
}

using System.Collections.Generic;

namespace Ixrovik.Analytics.Google
{
    /// <summary>One row of a Search Console searchAnalytics.query answer: the dimension values asked
    /// for (none for a totals row) and the four metrics.</summary>
    public class SearchConsoleRow
    {
        public IReadOnlyList<string> Keys { get; set; } = new string[0];
        public double Clicks { get; set; }
        public double Impressions { get; set; }
        public double Ctr { get; set; }
        public double Position { get; set; }
    }
}

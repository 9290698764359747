using System.Collections.Generic;

namespace Ixrovik.PublicSites
{
    /// <summary>
    /// One public audience, independent of WHERE it was registered (connection
    /// string vs settings item). The resolver and matcher work only with this
    /// type; the two registries are merely sources of it.
    ///
    /// Languages: empty means "every language". HasLanguageRestriction records
    /// whether the source named any languages at all.
    ///
    /// IsUsable: false when the entry carries warnings (a missing root, an
    /// unresolved language reference, an invalid origin). A mapping is never
    /// silently dropped: it stays listed, flagged, so its authors see the breakage.
    /// </summary>
    public class PublicSiteEntry
    {
        /// <summary>
        /// Name is used in warning text to identify the mapping to editors.
        /// </summary>
        public string Name { get; set; }
        public string Store { get; set; }
        public string RootPath { get; set; }
        public string SiteName { get; set; }
        public string Origin { get; set; }
        /// <summary>
        /// An empty list with HasLanguageRestriction false allows every language. An empty list
        /// with it true means no listed language resolved, and the entry is not usable.
        /// </summary>
        public IReadOnlyList<string> Languages { get; set; } = new List<string>();
        public bool HasLanguageRestriction { get; set; }
        /// <summary>
        /// The parser and the store set this to false whenever any warning was recorded.
        /// </summary>
        public bool IsUsable { get; set; } = true;
        public List<string> Warnings { get; set; } = new List<string>();
    }
}

using System;

namespace Ixrovik.PublicSites
{
    /// <summary>
    /// A public site mapping read from a settings record, with its identity, root item,
    /// input fingerprint and analytics settings.
    /// </summary>
    public class PublicSiteSettingsEntry : PublicSiteEntry
    {
        /// <summary>
        /// The record's own id, separate from RootItemId, which points at the content root.
        /// </summary>
        public Guid Id { get; set; }
        public Guid RootItemId { get; set; }
        public string RootDisplayName { get; set; }
        /// <summary>
        /// A 16-hex-character fingerprint of the input record. It changes whenever any of the
        /// hashed fields changes.
        /// </summary>
        public string Revision { get; set; }
        public PublicSiteAnalyticsSettings Analytics { get; set; } = new PublicSiteAnalyticsSettings();
    }

    /// <summary>The analytics identifiers configured for one public site mapping.</summary>
    public class PublicSiteAnalyticsSettings
    {
        /// <summary>
        /// The store trims these values and turns empty ones to null; the parser leaves them unset.
        /// </summary>
        public string Ga4PropertyId { get; set; }
        public string Ga4HostName { get; set; }
        public string Ga4StreamId { get; set; }
        public string SearchConsoleProperty { get; set; }
        public string ClarityProjectId { get; set; }
    }
}

namespace Ixrovik.Models
{
    using System.IO;

    using Ixrovik.Core.Attributes;

    /// <summary>
    /// Type used for serializing Json to be used as JSS rendering params.
    /// </summary>
    [PreserveNames]
    public class HeadlessLayoutPayloadDto
    {
        /// <summary>
        /// Gets or sets from the site from which to resolve layout.
        /// </summary>
        /// <value>
        /// The host.
        /// </value>
        public string Host { get; set; }

        /// <summary>
        /// Gets or sets the path from which to get layout.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the language. Optional.
        /// </summary>
        /// <value>
        /// The language.
        /// </value>
        public string Language { get; set; }

        /// <summary>
        /// Gets or sets the mode used for rendering preview versions of the page layout.
        /// </summary>
        /// <value>
        /// The mode used for rendering preview versions of the page layout.
        /// </value>
        public string Mode { get; set; }
    }

    /// <summary>
    /// A second way to ask for layout: by item id plus the site API key, instead of by host and
    /// path. No JSON names are set here, so serialized names follow the property names and the
    /// serializer's naming settings.
    /// </summary>
    [PreserveNames]
    public class SitecoreJssLayoutPayloadDto
    {
        /// <summary>
        /// The item id.
        /// </summary>
        /// <value>
        /// The item.
        /// </value>
        public string Item { get; set; }

        /// <summary>
        /// The sites sc apikey.
        /// </summary>
        /// <value>
        /// The sc apikey.
        /// </value>
        public string ScApikey { get; set; }

        /// <summary>
        /// Gets or sets the language. Optional.
        /// </summary>
        /// <value>
        /// The language.
        /// </value>
        public string Language { get; set; }
    }
}

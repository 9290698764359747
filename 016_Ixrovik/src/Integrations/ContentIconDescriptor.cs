namespace Ixrovik.Integrations
{
    /// <summary>
    /// One icon an integration serves: its category, name, path and the address it is served from.
    /// </summary>
    public sealed class ContentIconDescriptor
    {
        /// <summary>
        /// Optional; the other fields start as empty strings rather than null.
        /// </summary>
        public string? Category { get; set; }

        public string Name { get; set; } = "";

        public string Path { get; set; } = "";

        public string Url { get; set; } = "";
    }
}

namespace Ixrovik.ComponentProviders
{
    /// <summary>
    /// Describes where to find the list of renderings
    /// </summary>
    public class RenderingComponentsProviderSettings : ComponentsProviderSettings
    {
        /// <summary>
        /// Path to the list of renderings.
        /// </summary>
        public string RenderingsPath { get; set; }
    }
}

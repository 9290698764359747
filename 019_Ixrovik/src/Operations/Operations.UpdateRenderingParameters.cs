/*
 * Holds the payload for changing one component's rendering parameters, carrying both the new
 * parameter map and the previous one.
 */
using System.Collections.Generic;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Updates the component rendering parameters
    /// </summary>
    public class UpdateRenderingParametersOperation : EditOperation
    {
        public string ComponentId { get; set; }
        public Dictionary<string, string> Parameters { get; set; }
        public Dictionary<string, string> PreviousParameters { get; set; }
    }
}

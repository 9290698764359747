/*
 * Holds one parsed Sitecore allowance: item ID or path, source line, operation names.
 */
using System.Collections.Generic;

namespace Ixrovik.Ai
{
    public class SitecoreAllowanceDefinition
    {
        public string ItemIdentifier { get; set; }
        public int LineNumber { get; set; }
        public List<string> OperationTypes { get; set; } = new List<string>();
    }
}

/*
 * Holds one parsed filesystem allowance: its path, one-based source line, and operation names.
 */
using System.Collections.Generic;

namespace Ixrovik.Ai
{
    public class FilesystemAllowanceDefinition
    {
        public string Path { get; set; }
        public int LineNumber { get; set; }
        public List<string> OperationTypes { get; set; } = new List<string>();
    }
}

/*
 * Holds the error and warning messages from a schema check, and reports healthy only when there
 * are no errors.
 */
using System.Collections.Generic;

namespace Ixrovik.Services;

public sealed class DbSchemaStatusResult
{
    public bool IsHealthy => ErrorMessages == null || ErrorMessages.Count == 0;
    public List<string> ErrorMessages { get; set; } = new();
    public List<string> WarningMessages { get; set; } = new();
}

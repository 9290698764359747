/*
 * These are row shapes returned by the stores' listing methods, with NULL columns already replaced
 * by each reader's defaults.
 */
using System;

namespace Ixrovik.Agents.Allowances;

public class ActiveOperationAllowance
{
    public string Store { get; set; }
    public Guid ItemId { get; set; }
    public string OperationType { get; set; }
    public string ScopeType { get; set; }

    public string Source { get; set; }
    public string GrantedBy { get; set; }
    /// <summary>
    /// GrantedAt holds the server's SYSUTCDATETIME value written at insert.
    /// </summary>
    public DateTime GrantedAt { get; set; }
}

public class ActiveFilesystemAllowance
{
    public string NormalizedPath { get; set; }
    public string OperationType { get; set; }
    public string Source { get; set; }
    public string GrantedBy { get; set; }
    public DateTime GrantedAt { get; set; }
}

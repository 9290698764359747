/*
 * Plain data record for one active filesystem allowance: path, operation type, source, grantor and
 * grant time.
 */
using System;

namespace Ixrovik.Agents.Allowances;

public class ActiveFilesystemAllowance
{
	public string? NormalizedPath { get; set; }

	public string? OperationType { get; set; }

	public string? Source { get; set; }

	public string? GrantedBy { get; set; }

	public DateTime GrantedAt { get; set; }
}

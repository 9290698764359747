/*
 * Plain data record for one active item allowance: item id, operation type, scope, source, grantor
 * and grant time.
 */
using System;
using System.Data.SqlClient;

namespace Ixrovik.Agents.Allowances;

public class ActiveOperationAllowance
{
	public Guid ItemId { get; set; }

	public string? OperationType { get; set; }

	public string? ScopeType { get; set; }

	public string? Source { get; set; }

	public string? GrantedBy { get; set; }

	public DateTime GrantedAt { get; set; }
}

using System;

namespace Ixrovik.Ai
{
	/// <summary>
	/// Marks a function whose Execute launches bounded out-of-band work. MCP
	/// classifies such a function as run-gated-unsafe unless the execution
	/// seat that owns the supervision surface is configured - the dependency
	/// must be machine-readable, not text scanning over factories the loop
	/// cannot see. Inherited on purpose: a subclass that launches
	/// out-of-band work cannot opt out by removing a literal.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public sealed class McpBackgroundWorkAttribute : Attribute
	{
	}
}

using Ixrovik.Content;

namespace Ixrovik
{
	/// <summary>
	/// Returns <see cref="ITraceLog"/> via <see cref="TraceLogAccess"/>.
	/// </summary>
	public static class TraceLogResolver
	{
		/// <summary>
		/// Passes null to TraceLogAccess.Resolve and returns whatever log it resolves.
		/// </summary>
		public static ITraceLog Resolve()
		{
			return TraceLogAccess.Resolve(null);
		}
	}
}

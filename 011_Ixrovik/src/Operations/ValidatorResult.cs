namespace Ixrovik.Operations
{
	/// <summary>
	/// The result value a single validation entry carries. The first seven follow the order of
	/// <see cref="Ixrovik.Content.Contracts.ContentFindingSeverity"/>, so a finding's severity and
	/// this value share one number; <see cref="Suspended"/> marks an item whose store did not
	/// validate it.
	/// </summary>
	public enum ValidatorResult
	{
		Unknown,
		Valid,
		Suggestion,
		Warning,
		Error,
		CriticalError,
		FatalError,
		Suspended
	}
}

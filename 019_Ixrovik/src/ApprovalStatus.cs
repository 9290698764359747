/// <summary>
/// Approval states an action can be in: not required, required, or pending.
/// </summary>
public enum ApprovalStatus
	{
		NotRequired,
		Required,
		Pending
	}

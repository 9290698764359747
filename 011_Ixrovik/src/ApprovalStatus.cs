/// <summary>
/// Four approval states; NotRequired is pinned to 0, which makes it the enum's default value.
/// </summary>
public enum ApprovalStatus
{
    NotRequired = 0,
    Required,
    Pending,
    Failed
}

#nullable disable
namespace Ixrovik.Users;

/// <summary>
/// Collaborative user visibility: every account may see every other account.
/// </summary>
public sealed class CollaborativeUserVisibilityPolicy : IUserVisibilityPolicy
{
    /// <summary>
    /// Both names are ignored, including null.
    /// </summary>
    public bool CanViewUser(string viewerUserName, string subjectUserName) => true;
}

#nullable disable
namespace Ixrovik.Users;

/// <summary>
/// Collaborative sharing: every account may share. Appropriate when an organisation
/// distinguishes users only after authentication.
/// </summary>
public sealed class CollaborativeSharingPolicy : ISharingPolicy
{
    /// <summary>
    /// userName is ignored, including null.
    /// </summary>
    public bool CanShare(string userName) => true;
}

using System.Security.Claims;

namespace Ixrovik.Users;

/// <summary>Editor-side projection of the server-side account-viewing restriction.</summary>
public interface IUserVisibilityPolicy
{
    bool CanViewUser(string viewerUserName, string subjectUserName);
}

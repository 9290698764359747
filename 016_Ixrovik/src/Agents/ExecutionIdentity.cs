using Ixrovik.Users;

namespace Ixrovik.Agents;

/// <summary>
/// Portable identity for hosted browser sessions.
/// UserId is a compatibility account id such as "admin".
/// </summary>
public sealed class ExecutionIdentity
{
    public string UserId { get; }
    public string UserDisplayName { get; }

    /// <summary>
    /// Returns null when there is no user id. Otherwise the qualified name comes from
    /// AccountNames.Qualify.
    /// </summary>
    public string AccountName
    {
        get
        {
            if (string.IsNullOrWhiteSpace(UserId))
            {
                return null;
            }

            return AccountNames.Qualify(UserId);
        }
    }

    public ExecutionIdentity(string userId, string userDisplayName)
    {
        UserId = userId;
        UserDisplayName = userDisplayName;
    }
}

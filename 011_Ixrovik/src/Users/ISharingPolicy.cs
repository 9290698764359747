/*
 * Answers from the user name alone whether that user may share.
 */
using System.Security.Claims;

namespace Ixrovik.Users;

public interface ISharingPolicy
{
    bool CanShare(string userName);
}

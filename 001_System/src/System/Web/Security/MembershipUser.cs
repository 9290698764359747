using Ixrovik.Users;

namespace System.Web.Security
{
    /// <summary>
    /// A membership account as read from the program's user directory.
    /// </summary>
    public class MembershipUser
    {
        public MembershipUser(UserDirectoryEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }

            UserName = entry.UserName;
            Email = entry.Email;
            // A disabled account is not approved. The directory keeps no lock-out state, so no
            // account reads as locked out.
            IsApproved = !entry.IsDisabled;
            IsLockedOut = false;
        }

        public string UserName { get; }

        public string Email { get; }

        public bool IsApproved { get; }

        public bool IsLockedOut { get; }
    }
}

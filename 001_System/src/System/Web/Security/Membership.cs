using Ixrovik.Users;

namespace System.Web.Security
{
    /// <summary>
    /// Classic membership over the program's user directory
    /// (<see cref="AmbientUserDirectory.Current"/>). Name and e-mail patterns are passed to the
    /// directory as given; paging is the directory's.
    /// </summary>
    public static class Membership
    {
        /// <summary>
        /// The account named <paramref name="username"/>, or null when the directory has none.
        /// </summary>
        public static MembershipUser GetUser(string username)
        {
            var entry = Directory().FindByNameAsync(username).GetAwaiter().GetResult();
            return entry == null ? null : new MembershipUser(entry);
        }

        public static MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            return Find(null, null, pageIndex, pageSize, out totalRecords);
        }

        public static MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return Find(usernameToMatch, null, pageIndex, pageSize, out totalRecords);
        }

        public static MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return Find(null, emailToMatch, pageIndex, pageSize, out totalRecords);
        }

        private static MembershipUserCollection Find(string name, string email, int pageIndex, int pageSize, out int totalRecords)
        {
            if (pageIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pageIndex));
            }

            if (pageSize < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(pageSize));
            }

            var page = Directory().FindUsersAsync(name, email, pageIndex, pageSize).GetAwaiter().GetResult();
            var users = new MembershipUserCollection();
            foreach (var entry in page.Users)
            {
                users.Add(new MembershipUser(entry));
            }

            totalRecords = page.Total;
            return users;
        }

        /// <summary>
        /// The installed user directory; membership has no store of its own, so calling it before
        /// the platform installs one is an error.
        /// </summary>
        internal static IUserDirectory Directory()
        {
            return AmbientUserDirectory.Current
                   ?? throw new InvalidOperationException("No user directory is installed (AmbientUserDirectory.Initialize has not run).");
        }
    }
}

using System.Threading;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Users
{
    /// <summary>
    /// Resolves a user name to its subject key through the ambient user directory.
    /// </summary>
    internal static class UserSubjectKeyResolver
    {
        /// <summary>
        /// Returns null for a blank name, when no ambient directory exists, or when no record is
        /// found. Blocks synchronously on the async lookup.
        /// </summary>
        public static string Resolve(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return null;
            }

            IUserDirectory directory = AmbientUserDirectory.Current;
            if (directory == null)
            {
                return null;
            }

            var record =
                directory.FindByNameAsync(userName.Trim(), CancellationToken.None).GetAwaiter().GetResult();
            return record?.SubjectId;
        }
    }
}

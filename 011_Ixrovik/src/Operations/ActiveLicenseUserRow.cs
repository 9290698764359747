/*
 * One user's row in an active-license listing: names, email, connection count, and optional UTC
 * connect time.
 */
using System;

namespace Ixrovik.Operations
{
    public class ActiveLicenseUserRow
    {
        public string UserName { get; set; }

        public string FullName { get; set; }

        public string Email { get; set; }

        public int ConnectionCount { get; set; }

        public DateTime? ConnectedSinceUtc { get; set; }
    }
}

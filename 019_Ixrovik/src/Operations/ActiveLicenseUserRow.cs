/*
 * Holds one user's name, full name and email, with a connection count and an optional UTC time
 * since they connected.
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

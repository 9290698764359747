/*
 * Keeps membership accounts in a private list in the order they were added, exposing their count
 * and a non-generic enumerator over them.
 */
using System.Collections;
using System.Collections.Generic;

namespace System.Web.Security
{
    /// <summary>
    /// One page of membership accounts, enumerated in directory order.
    /// </summary>
    public sealed class MembershipUserCollection : IEnumerable
    {
        private readonly List<MembershipUser> _users = new List<MembershipUser>();

        public int Count => _users.Count;

        public void Add(MembershipUser user)
        {
            // A null account throws ArgumentNullException, so enumeration never yields null.
            _users.Add(user ?? throw new ArgumentNullException(nameof(user)));
        }

        public IEnumerator GetEnumerator()
        {
            return _users.GetEnumerator();
        }
    }
}

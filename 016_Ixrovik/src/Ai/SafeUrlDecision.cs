/*
 * Immutable result of a URL policy check, created only through Allow or Deny. It records whether
 * the URL may be fetched, a reason when denied, the normalized host and any addresses resolved for
 * it.
 */
using System.Collections.Generic;
using System.Net;

namespace Ixrovik.Ai
{
    public sealed class SafeUrlDecision
    {
        public bool Allowed { get; private set; }
        public string? Reason { get; private set; }
        public string? NormalizedHost { get; private set; }
        public IReadOnlyList<IPAddress> ResolvedAddresses { get; private set; }

        private SafeUrlDecision(
            bool allowed,
            string? reason,
            string? normalizedHost,
            IReadOnlyList<IPAddress>? resolvedAddresses )
        {
            Allowed = allowed;
            Reason = reason;
            NormalizedHost = normalizedHost;
            // ResolvedAddresses is never null, because a missing list becomes an empty one, so
            // callers can enumerate it without checking.
            ResolvedAddresses = resolvedAddresses ?? new List<IPAddress>();
        }

        public static SafeUrlDecision Allow( string normalizedHost, IReadOnlyList<IPAddress> resolvedAddresses )
        {
            return new SafeUrlDecision( true, null, normalizedHost, resolvedAddresses );
        }

        public static SafeUrlDecision Deny( string? reason, string? normalizedHost = null, IReadOnlyList<IPAddress>? resolvedAddresses = null )
        {
            return new SafeUrlDecision( false, reason, normalizedHost, resolvedAddresses );
        }
    }
}

using System;

namespace Ixrovik.Preview.Protocol
{
    // The addresses a design mounts, in one place: the ticket route and the
    // gateway route of a store id.
    public static class PreviewRoutes
    {
        public static string TicketUrl(string ixrovikUrl)
        {
            return JoinBase(ixrovikUrl, "/ixrovik/preview/ticket");
        }

        public static string GatewayUrl(string ixrovikUrl, string storeId)
        {
            if (string.IsNullOrEmpty(storeId))
            {
                throw new ArgumentException("A store id is required for the preview gateway URL.", nameof(storeId));
            }

            // The store id is escaped, so a '/' in it cannot add a path segment.
            return JoinBase(ixrovikUrl, "/ixrovik/preview/" + Uri.EscapeDataString(storeId));
        }

        private static string JoinBase(string ixrovikUrl, string path)
        {
            if (ixrovikUrl == null)
            {
                throw new ArgumentNullException(nameof(ixrovikUrl));
            }

            return ixrovikUrl.TrimEnd('/') + path;
        }
    }
}

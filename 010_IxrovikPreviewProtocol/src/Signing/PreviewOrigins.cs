namespace Ixrovik.Preview.Protocol.Signing
{
    public static class PreviewOrigins
    {
        public static bool TryNormalize(string url, out string origin)
        {
            return PreviewSignatureCore.TryNormalizeOrigin(url, out origin);
        }

        // The host and port of an origin already in normal form, null for
        // anything that is not.
        public static string AuthorityOf(string origin)
        {
            return PreviewSignatureCore.AuthorityOf(origin);
        }
    }
}

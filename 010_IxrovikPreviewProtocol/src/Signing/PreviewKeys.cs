namespace Ixrovik.Preview.Protocol.Signing
{
    public static class PreviewKeys
    {
        /// <summary>
        /// Must stay equal to PreviewSignatureCore.KeyIdLength, the length the key id is cut to.
        /// </summary>
        public const int KeyIdLength = 22;

        public static string KeyIdOf(string previewKey)
        {
            return PreviewSignatureCore.KeyIdOf(previewKey);
        }

        public static bool IsKeyId(string value)
        {
            return PreviewSignatureCore.IsKeyId(value);
        }

        public static string GatewayCredential(string previewKey, string ticket)
        {
            return PreviewSignatureCore.GatewayCredential(previewKey, ticket);
        }

        public static bool IsGatewayCredential(string previewKey, string ticket, string presented)
        {
            return PreviewSignatureCore.IsGatewayCredential(previewKey, ticket, presented);
        }
    }
}

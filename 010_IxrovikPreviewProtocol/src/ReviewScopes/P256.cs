using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace Ixrovik.Preview.Protocol.ReviewScopes
{
    // ECDSA P-256 helpers: key parameters, an on-curve check, SubjectPublicKeyInfo
    // DER for uncompressed points, the JWK thumbprint, and fixed-length
    // coordinates.
    internal static class P256
    {
        // Each coordinate is exactly 32 bytes.
        public const int CoordinateLength = 32;

        // The fixed DER prefix of a P-256 SubjectPublicKeyInfo: an
        // AlgorithmIdentifier for id-ecPublicKey with the prime256v1 OID
        // (1.2.840.10045.3.1.7), the bit string header, and the single 0x04 byte
        // selecting the UNCOMPRESSED point format.
        private static readonly byte[] SpkiPrefix =
        {
            0x30, 0x59, 0x30, 0x13,
            0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01,       // EC public key
            0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, // prime256v1
            0x03, 0x42, 0x00, 0x04                                      // uncompressed point
        };

        // P-256's field prime and curve constant b, for the on-curve check.
        private static readonly BigInteger Prime = Parse("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");

        private static readonly BigInteger B = Parse("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");

        // The public key parameters of a point, with copies of its coordinates.
        public static ECParameters PublicParameters(byte[] x, byte[] y)
        {
            return new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = (byte[])x.Clone(), Y = (byte[])y.Clone() }
            };
        }

        // The private key parameters of a point and its scalar, with copies of
        // all three values.
        public static ECParameters PrivateParameters(byte[] d, byte[] x, byte[] y)
        {
            var parameters = PublicParameters(x, y);
            parameters.D = (byte[])d.Clone();
            return parameters;
        }

        // Whether two 32-byte coordinates name a point on P-256:
        // y^2 = x^3 - 3x + b (mod p).
        public static bool IsOnCurve(byte[] x, byte[] y)
        {
            // Only exact 32-byte coordinates are checked; a shorter one goes through Fixed first.
            if (x.Length != CoordinateLength || y.Length != CoordinateLength)
            {
                return false;
            }

            var unsignedX = Unsigned(x);
            var unsignedY = Unsigned(y);
            // A coordinate of p or more is not a reduced field element and is refused.
            if (unsignedX >= Prime || unsignedY >= Prime)
            {
                return false;
            }

            var ySquared = BigInteger.ModPow(unsignedY, 2, Prime);
            // BigInteger % keeps the sign of the dividend, so subtracting 3x can leave a negative
            // remainder, which is corrected below.
            var rhs = (BigInteger.ModPow(unsignedX, 3, Prime) - 3 * unsignedX + B) % Prime;
            if (rhs.Sign < 0)
            {
                rhs += Prime;
            }

            return ySquared == rhs;
        }

        // Reads the coordinates of a SubjectPublicKeyInfo made of exactly the
        // fixed prefix and an uncompressed point. The point itself is not checked
        // here.
        public static bool TryReadSpki(byte[] der, out byte[] x, out byte[] y)
        {
            x = y = Array.Empty<byte>();
            // Both the exact length, 27 + 64 = 91, and the prefix must match; any other encoding
            // of the same key is refused.
            if (der.Length != SpkiPrefix.Length + CoordinateLength * 2
                || !der.Take(SpkiPrefix.Length).SequenceEqual(SpkiPrefix))
            {
                return false;
            }

            x = der.Skip(SpkiPrefix.Length).Take(CoordinateLength).ToArray();
            y = der.Skip(SpkiPrefix.Length + CoordinateLength).Take(CoordinateLength).ToArray();
            return true;
        }

        public static byte[] WriteSpki(byte[] x, byte[] y)
        {
            // The caller must pass coordinates of exactly 32 bytes each; nothing here checks or
            // pads them.
            return SpkiPrefix.Concat(x).Concat(y).ToArray();
        }

        // The JWK thumbprint: SHA-256 over the minimal JSON text
        // {"crv":"P-256","kty":"EC","x":"<b64url>","y":"<b64url>"} in exactly that
        // key order, without whitespace, as UTF-8 without BOM, written as unpadded
        // base64url.
        public static string Thumbprint(byte[] x, byte[] y)
        {
            // The members follow RFC 7638 order, and the text is built by hand so that no
            // serializer can reorder them or add whitespace.
            var text = "{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"" + Base64Url.Encode(x) + "\",\"y\":\"" + Base64Url.Encode(y) + "\"}";
            using (var sha = SHA256.Create())
            {
                return Base64Url.Encode(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)));
            }
        }

        // A value as exactly CoordinateLength bytes: a shorter value is
        // zero-padded on the left, a longer one is rejected.
        public static byte[] Fixed(byte[] value)
        {
            if (value.Length == CoordinateLength)
            {
                // The array itself is returned here, not a copy.
                return value;
            }

            if (value.Length > CoordinateLength)
            {
                // Too long for a coordinate: rejected, not trimmed.
                throw new CryptographicException("Not a P-256 value.");
            }

            var padded = new byte[CoordinateLength];
            Buffer.BlockCopy(value, 0, padded, CoordinateLength - value.Length, value.Length);
            return padded;
        }

        private static BigInteger Unsigned(byte[] bigEndian)
        {
            // The spare zero high byte keeps BigInteger from reading a set top bit as negative.
            var little = new byte[bigEndian.Length + 1];
            for (var i = 0; i < bigEndian.Length; i++)
            {
                little[i] = bigEndian[bigEndian.Length - 1 - i];
            }

            return new BigInteger(little);
        }

        private static BigInteger Parse(string hex)
        {
            // The leading "0" keeps a hex value whose first digit is 8 to F from parsing as
            // negative.
            return BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber);
        }
    }
}

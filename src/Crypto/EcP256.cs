using System;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;

namespace Selnenia.Crypto
{
    /// <summary>
    /// Key agreement on the NIST P-256 curve. Points are 64 bytes, X then Y, each big-endian; the
    /// curve arithmetic comes from BouncyCastle.
    /// </summary>
    public static class EcP256
    {
        public const int PrivateKeySize   = 32;
        public const int PublicKeySize    = 64;
        public const int NonceSize        = 32;
        public const int MessageSize      = 64;
        public const int SharedSecretSize = 32;

        private static readonly X9ECParameters curve_ = ECNamedCurveTable.GetByName("P-256");

        /// <summary>
        /// public_key = private_key·G.
        /// </summary>
        public static void generate_key(byte[] private_key, byte[] public_key)
        {
            write_point(multiply(curve_.G, private_key), public_key);
        }

        /// <summary>
        /// message = nonce·G, and shared_secret = X of nonce·public_key.
        /// </summary>
        public static void encrypt(byte[] public_key, byte[] nonce, byte[] shared_secret, byte[] message)
        {
            write_point(multiply(curve_.G, nonce), message);
            write_x(multiply(read_point(public_key), nonce), shared_secret);
        }

        /// <summary>
        /// shared_secret = X of private_key·message, the same secret that encrypt gave the sender.
        /// </summary>
        public static void decrypt(byte[] private_key, byte[] message, byte[] shared_secret)
        {
            write_x(multiply(read_point(message), private_key), shared_secret);
        }

        private static ECPoint multiply(ECPoint point, byte[] scalar)
        {
            return point.Multiply(new BigInteger(1, scalar)).Normalize();
        }

        private static ECPoint read_point(byte[] data)
        {
            // Rejects a point that is not on the curve.
            return curve_.Curve.ValidatePoint(new BigInteger(1, data, 0, 32), new BigInteger(1, data, 32, 32));
        }

        private static void write_point(ECPoint point, byte[] dest)
        {
            write_x(point, dest);
            Array.Copy(point.AffineYCoord.GetEncoded(), 0, dest, 32, 32);
        }

        private static void write_x(ECPoint point, byte[] dest)
        {
            Array.Copy(point.AffineXCoord.GetEncoded(), 0, dest, 0, 32);
        }
    }
}

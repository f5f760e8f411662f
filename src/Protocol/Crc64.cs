using System;

namespace Selnenia.Device.Protocol
{
    /// <summary>
    /// CRC-64 message checksum; the CRC itself comes from System.IO.Hashing.
    /// </summary>
    public class Crc64 : MessageChecksum
    {
        public override int checksum_length { get { return 8; } }

        public override byte[] calculate(byte[] buffer, int offset, int length)
        {
            return System.IO.Hashing.Crc64.Hash(new ReadOnlySpan<byte>(buffer, offset, length));
        }
    }
}

using System;

namespace Selnenia.Device.Protocol
{
    /// <summary>
    /// A checksum that is appended to each message and checked on receipt.
    /// </summary>
    public abstract class MessageChecksum
    {
        public abstract int checksum_length { get; }

        /// <summary>
        /// Returns the checksum_length bytes of the checksum of the given range.
        /// </summary>
        public abstract byte[] calculate(byte[] buffer, int offset, int length);

        /// <summary>
        /// Whether the last checksum_length bytes of the range are the checksum of the bytes before
        /// them.
        /// </summary>
        public bool verify(byte[] buffer, int offset, int length)
        {
            var data_length = length - checksum_length;
            if (data_length < 0)
                return false;

            var sum = calculate(buffer, offset, data_length);
            for (int i = 0; i < sum.Length; ++i)
                if (sum[i] != buffer[offset + data_length + i])
                    return false;
            return true;
        }
    }
}

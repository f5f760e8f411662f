/*
 * Converts a 16-byte key to and from a text form of four dash-separated decimal numbers. Each
 * number packs four bytes, most significant first. Formatting pads every group to ten digits, and
 * parsing accepts any group that uint.TryParse accepts. So parsing the output of
 * format_encryption_key returns the original bytes.
 */
using System;
using Selnenia.Device.Common;

namespace Selnenia.Device.Util {

    public static class EncryptionKeyUtil {

        public static bool parse_encryption_key(string key, out byte[] result) {

            if (key == null) {
                throw new ArgumentNullException("key");
            }

            result = null;

            // Exactly three dashes are required. An empty string yields one part, so it returns
            // false.
            var parts = key.Split('-');
            if (parts.Length != 4) {
                return false;
            }

            uint p0;
            uint p1;
            uint p2;
            uint p3;
            // Each group must fit in 32 bits, up to 4294967295. On any failure, result stays null
            // and the method returns false.
            if (!uint.TryParse(parts[0], out p0) ||
                !uint.TryParse(parts[1], out p1) ||
                !uint.TryParse(parts[2], out p2) ||
                !uint.TryParse(parts[3], out p3)) {

                return false;
            }

            result = new byte[16];

            // Bytes go most significant first. For example, group 16909060 (0x01020304) becomes
            // bytes 01 02 03 04 at positions 0 to 3.
            result[0] = (byte)(p0 >> 24);
            result[1] = (byte)(p0 >> 16);
            result[2] = (byte)(p0 >> 8);
            result[3] = (byte)(p0 >> 0);

            result[4] = (byte)(p1 >> 24);
            result[5] = (byte)(p1 >> 16);
            result[6] = (byte)(p1 >> 8);
            result[7] = (byte)(p1 >> 0);

            result[8]  = (byte)(p2 >> 24);
            result[9]  = (byte)(p2 >> 16);
            result[10] = (byte)(p2 >> 8);
            result[11] = (byte)(p2 >> 0);

            result[12] = (byte)(p3 >> 24);
            result[13] = (byte)(p3 >> 16);
            result[14] = (byte)(p3 >> 8);
            result[15] = (byte)(p3 >> 0);

            return true;
        }

        public static string format_encryption_key(byte[] key) {

            if (key == null) {
                throw new ArgumentNullException("key");
            }

            if (key.Length != 16) {
                throw new ArgumentOutOfRangeException("key");
            }

            // This is the reverse of the packing in parse_encryption_key: bytes 00 00 00 01 give
            // the value 1.
            var p0 = ((uint)key[0] << 24 | (uint)key[1] << 16 | (uint)key[2] << 8 | (uint)key[3] << 0);
            var p1 = ((uint)key[4] << 24 | (uint)key[5] << 16 | (uint)key[6] << 8 | (uint)key[7] << 0);
            var p2 = ((uint)key[8] << 24 | (uint)key[9] << 16 | (uint)key[10] << 8 | (uint)key[11] << 0);
            var p3 = ((uint)key[12] << 24 | (uint)key[13] << 16 | (uint)key[14] << 8 | (uint)key[15] << 0);

            // Ten digits hold the largest uint, so every group has a fixed width. For example, a
            // value of 1 prints as 0000000001.
            return string.Format("{0:0000000000}-{1:0000000000}-{2:0000000000}-{3:0000000000}", p0, p1, p2, p3);
        }
    }
}

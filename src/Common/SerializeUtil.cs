using System.IO;
using System.Text;

namespace Selnenia.Device.Common {

    /// <summary>
    /// Length-prefixed fields: an Int32 byte count, then that many bytes. A read past the end of
    /// the data throws EndOfStreamException, which is an IOException.
    /// </summary>
    public static class SerializeUtil {

        public static void sm_write_binary(BinaryWriter writer, byte[] data) {

            writer.Write(data.Length);
            writer.Write(data);
        }

        public static byte[] sm_read_binary(BinaryReader reader) {

            var length = reader.ReadInt32();
            var data = reader.ReadBytes(length);
            if (data.Length != length) {
                throw new EndOfStreamException();
            }

            return data;
        }

        public static void sm_write_utf8(BinaryWriter writer, string text) {

            sm_write_binary(writer, Encoding.UTF8.GetBytes(text));
        }

        public static string sm_read_utf8(BinaryReader reader) {

            return Encoding.UTF8.GetString(sm_read_binary(reader));
        }

        public static string sm_read_utf16(BinaryReader reader) {

            return Encoding.Unicode.GetString(sm_read_binary(reader));
        }
    }
}

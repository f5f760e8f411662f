/*
 * Holds a firmware image as one byte array read whole from a stream. The image can be exposed raw
 * or parsed as FirmwareMetadata. The data property returns the internal array itself. metadata
 * parses the bytes again on every access.
 */
using System.IO;
using Selnenia.Device.Common;

namespace Selnenia.Device.Util {
    public class Firmware {

        private byte[] data_;

        private Firmware() { }

        public static Firmware from_stream(Stream stream) {

            var fw = new Firmware();
            // The stream must support Length, and its length must fit in an int. Read may return
            // fewer bytes than asked, so the loop continues. A zero read before size bytes throws
            // EndOfStreamException.
            var size = (int)stream.Length;
            fw.data_ = new byte[size];
            var pos = 0;
            while (pos < size) {
                var read = stream.Read(fw.data_, pos, size - pos);
                if (read == 0) {
                    throw new EndOfStreamException();
                }
                pos += read;
            }

            return fw;
        }

        public void write_to(Stream stream) {

            // An empty image writes nothing to the stream.
            if (data_ == null || data_.Length == 0) {
                return;
            }

            stream.Write(data_, 0, data_.Length);
        }

        public byte[] data {

            get {
                return data_;
            }
        }

        public FirmwareMetadata metadata {

            get {
                return FirmwareMetadata.from_bytes(data_);
            }
        }
    }
}

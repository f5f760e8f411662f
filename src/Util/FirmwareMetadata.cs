/*
 * Stores tagged byte sections and serializes them into one binary block. The block starts with a
 * header of magic, total length and section count. A table of 12-byte entries follows, each
 * holding tag, data offset and length. Then comes each section's data, padded to 4 bytes, and the
 * whole block is padded to 8. from_bytes parses this layout back, and from_stream first reads
 * exactly the length stated in the header.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Selnenia.Device.Common;

namespace Selnenia.Device.Util {

    public class FirmwareMetadata {

        private const uint Magic            = 0x444D5746u;
        private const int  SectionHeaderLen = 12;

        /// <summary>
        /// Sections are keyed by tag, so tags are unique. add_section throws on a duplicate tag and
        /// keeps the caller's array, while try_get_section returns copies.
        /// </summary>
        private Dictionary<uint, byte[]> sections_ = new Dictionary<uint, byte[]>();

        public static uint VersionTag {

            // This is a tag value to look up with try_get_section.
            get {
                return 0x00524556u;
            }
        }

        public void add_section(uint tag, byte[] data) {

            sections_.Add(tag, data);
        }

        public void remove_section(uint tag) {

            sections_.Remove(tag);
        }

        public bool try_get_section(uint tag, out byte[] data) {

            byte[] bytes;

            if (!sections_.TryGetValue(tag, out bytes)) {
                data = null;
                return false;
            }

            data = new byte[bytes.Length];
            bytes.CopyTo(data, 0);

            return true;
        }

        public IEnumerable<uint> tags {

            get {
                return sections_.Keys;
            }
        }

        public byte[] get_bytes() {

            var mstr = new MemoryStream();
            var wr = new BinaryWriter(mstr);

            wr.Write(Magic);
            wr.Write(0u); // length placeholder
            wr.Write(sections_.Count);

            // hdr_start is 12, right after the magic, length and count fields.
            var hdr_start = mstr.Position;

            // The writer skips past the entry table so section data starts right after it. Entries
            // are filled in later, once each offset is known. For example, with two sections the
            // table spans 12 to 36, so the first data goes at 36.
            mstr.Position = hdr_start + SectionHeaderLen * sections_.Count;

            var i = 0;
            foreach (var pair in sections_) {

                var tag = pair.Key;
                var data = pair.Value;

                var data_pos = (uint)mstr.Position;

                // The writer jumps back to this section's table entry and fills it in. It then
                // returns to the saved data offset to write the data.
                mstr.Position = hdr_start + SectionHeaderLen * i++;

                wr.Write(tag);
                wr.Write(data_pos);
                wr.Write(data.Length);

                mstr.Position = data_pos;
                wr.Write(data);
                // Data is padded to a 4-byte boundary. For example, 5 data bytes are followed by 3
                // zero bytes.
                while (mstr.Position % 4 != 0) {
                    wr.Write((byte)0);
                }
            }

            while (mstr.Position % 8 != 0) {
                wr.Write((byte)0);
            }

            // The length placeholder at offset 4 is patched with the final size, padding included.
            // BinaryWriter writes little-endian, and from_stream relies on that.
            var total_length = (uint)mstr.Position;
            mstr.Position = 4;
            wr.Write(total_length);

            return mstr.ToArray();
        }

        public void write_to(Stream dest) {

            var data = get_bytes();
            dest.Write(data, 0, data.Length);
        }

        public static FirmwareMetadata from_bytes(byte[] data) {

            var result = new FirmwareMetadata();

            try {

                var mstr = new MemoryStream(data, false);
                var rd = new BinaryReader(mstr);

                var magic = rd.ReadUInt32();
                if (magic != Magic) {
                    throw new InvalidDataException("Firmware metadata is not in a valid format.");
                }

                // The stored length is skipped here. Bounds are checked against the array itself.
                rd.ReadUInt32(); // Total length

                var n = rd.ReadInt32();
                for (int i = 0; i < n; i++) {

                    var tag  = rd.ReadUInt32();
                    var pos  = rd.ReadUInt32();
                    var ln   = rd.ReadInt32();
                    // Each section must lie entirely inside data. A negative length, or an offset
                    // plus length that runs past the end, is rejected.
                    if (ln < 0 || pos > data.Length || ln > data.Length - pos) {
                        throw new InvalidDataException("Firmware metadata is not in a valid format.");
                    }
                    // The table position is saved and restored, because reading the section data
                    // seeks elsewhere.
                    var back = mstr.Position;
                    mstr.Position = pos;
                    var section_data = rd.ReadBytes(ln);
                    result.add_section(tag, section_data);
                    mstr.Position = back;
                }

            } catch (Exception e) {

                // Every failure becomes InvalidDataException. That includes a truncated table
                // (EndOfStreamException from the reader) and a duplicate tag from add_section.
                throw new InvalidDataException("Firmware metadata is not in a valid format.", e);
            }

            return result;
        }

        public static FirmwareMetadata from_stream(Stream source) {

            var rd = new BinaryReader(source);

            var hdr = rd.ReadBytes(8);
            if (hdr.Length < 8) {
                throw new IOException("Unexpected end of stream reached.");
            }

            // Rebuilds, little-endian, the total length that get_bytes wrote at offset 4. A value
            // with the top bit set becomes negative and fails the next check.
            var len = hdr[4]
                    | hdr[5] << 8
                    | hdr[6] << 16
                    | hdr[7] << 24;

            // The stated length must cover at least the 8 header bytes already read.
            if (len < hdr.Length) {
                throw new InvalidDataException("Firmware metadata is not in a valid format.");
            }

            var mstr = new MemoryStream();
            mstr.Write(hdr, 0, hdr.Length);

            var buffer = new byte[4096];
            var remaining = len - hdr.Length;
            while (remaining > 0) {
                // Copies exactly len minus 8 more bytes, in chunks of at most 4096. A zero read
                // means the stream ended before the block did.
                var n = rd.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                if (n <= 0) {
                    throw new IOException("Unexpected end of stream reached.");
                }
                mstr.Write(buffer, 0, n);
                remaining -= n;
            }

            return from_bytes(mstr.ToArray());
        }
    }
}

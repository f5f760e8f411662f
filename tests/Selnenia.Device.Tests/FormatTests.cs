/*
 * Builds firmware metadata with two sections and serializes it. It checks that the metadata reads
 * back unchanged through the byte reader, the stream reader and the whole-image reader, including
 * a stream that returns only a few bytes per read. It also checks that altered or truncated
 * metadata raises InvalidDataException. Finally it checks that encryption key text round-trips
 * between four dash-separated decimal groups and sixteen bytes.
 */
using System.IO;
using System.Linq;
using Selnenia.Device.Util;
using Xunit;

namespace Selnenia.Device.Tests {

    public class FormatTests {

        private const uint NameTag = 0x454D414Eu;

        private static FirmwareMetadata metadata() {

            var metadata = new FirmwareMetadata();
            metadata.add_section(FirmwareMetadata.VersionTag, new byte[] { 3, 0, 2, 1 });
            // Five bytes, so that the next section and the total length need padding.
            metadata.add_section(NameTag, new byte[] { 1, 2, 3, 4, 5 });
            return metadata;
        }

        /// <summary>
        /// Gives at most seven bytes a read, as a network or compressed stream may.
        /// </summary>
        private class TrickleStream : MemoryStream {

            public TrickleStream(byte[] data) : base(data) { }

            /// <summary>
            /// Capping count forces any reader to loop until it has all the bytes it asked for,
            /// because one Read call returns a short buffer.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) {

                return base.Read(buffer, offset, System.Math.Min(count, 7));
            }
        }

        private static void assert_sections(FirmwareMetadata metadata) {

            byte[] data;
            Assert.True(metadata.try_get_section(FirmwareMetadata.VersionTag, out data));
            Assert.Equal(new byte[] { 3, 0, 2, 1 }, data);
            Assert.True(metadata.try_get_section(NameTag, out data));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, data);
        }

        [Fact]
        public void firmware_metadata_reads_back_from_bytes_stream_and_image() {

            var bytes = metadata().get_bytes();
            Assert.Equal(0, bytes.Length % 8);
            assert_sections(FirmwareMetadata.from_bytes(bytes));

            // Three trailing bytes play the firmware body, so the metadata readers must stop at
            // the metadata's own length.
            var image = bytes.Concat(new byte[] { 0xAA, 0xBB, 0xCC }).ToArray();
            var stream = new MemoryStream(image);
            assert_sections(FirmwareMetadata.from_stream(stream));
            // from_stream consumes exactly the metadata and leaves the stream at the first
            // trailing byte.
            Assert.Equal(bytes.Length, stream.Position);

            assert_sections(Firmware.from_stream(new MemoryStream(image)).metadata);
            // Firmware keeps the whole image, metadata included, in data, even when each read
            // yields at most seven bytes.
            Assert.Equal(image, Firmware.from_stream(new TrickleStream(image)).data);
        }

        [Fact]
        public void corrupt_firmware_metadata_is_invalid_data() {

            var bytes = metadata().get_bytes();
            var bad_magic = (byte[])bytes.Clone();
            bad_magic[0] ^= 1;
            // The first table entry's data offset, pointed past the end.
            var bad_offset = (byte[])bytes.Clone();
            bad_offset[19] = 0xFF;
            var short_length = (byte[])bytes.Clone();
            // Byte 4 is overwritten with 4, and only the stream reader is tried on this copy.
            short_length[4] = 4;

            Assert.Throws<InvalidDataException>(() => FirmwareMetadata.from_bytes(bad_magic));
            Assert.Throws<InvalidDataException>(() => FirmwareMetadata.from_bytes(bad_offset));
            Assert.Throws<InvalidDataException>(() => FirmwareMetadata.from_bytes(bytes.Take(20).ToArray()));
            Assert.Throws<InvalidDataException>(() => FirmwareMetadata.from_stream(new MemoryStream(short_length)));
            // Sixteen zero bytes are not valid metadata; from_stream and the metadata read both
            // run inside the lambda, so either may throw.
            Assert.Throws<InvalidDataException>(() => Firmware.from_stream(new MemoryStream(new byte[16])).metadata);
        }

        [Fact]
        public void encryption_key_parses_formats_and_rejects_malformed_text() {

            byte[] key;
            // Each decimal group becomes four big-endian bytes: 16909060 is 0x01020304, giving 1,
            // 2, 3, 4, and 4294967295 gives four 255s.
            Assert.True(EncryptionKeyUtil.parse_encryption_key("16909060-2-3-4294967295", out key));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0, 0, 0, 2, 0, 0, 0, 3, 255, 255, 255, 255 }, key);
            // Formatting pads each group to ten digits, the width of the largest 32-bit value.
            Assert.Equal("0016909060-0000000002-0000000003-4294967295", EncryptionKeyUtil.format_encryption_key(key));

            // Three groups, or a group that is not a number, fail the parse and leave key null.
            Assert.False(EncryptionKeyUtil.parse_encryption_key("1-2-3", out key));
            Assert.Null(key);
            Assert.False(EncryptionKeyUtil.parse_encryption_key("1-2-3-x", out key));
            Assert.Null(key);
        }
    }
}

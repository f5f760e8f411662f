/*
 * Runs a firmware upload job in a fixed order. The constructor announces the image length and gets
 * a job id back. transfer sends the image in chunks from the current position. start is allowed
 * only once every byte is sent, and check_status then polls the job. Chunks and commands share one
 * request type, each prefixed by the job id and a subcommand code. Every call blocks in the
 * inherited communicate.
 */
using System;
using Selnenia.Device.Common;
using Selnenia.Device.Connection;

namespace Selnenia.Device.Util {
    public class FirmwareWriter : SynchronousTransaction {

        private const uint Receive     = 1;
        private const uint StartWrite  = 2;
        private const uint CheckStatus = 3;

        private SecureTransport channel_;
        private Firmware firmware_;
        private uint job_;
        private int transfer_pos_;

        public FirmwareWriter(SecureTransport channel, Firmware firmware) {

            channel_ = channel;
            firmware_ = firmware;

            var request = new MessageBuilder();
            request.type = 0x20000002;

            var wr = request.writer;
            // The length is sent as a uint. The device's reply carries the job id used by every
            // later request.
            wr.Write((uint)firmware_.data.Length);
            wr.Flush();

            var response = communicate(channel_, request, 0x20010002);
            var rd = response.reader;

            job_ = rd.ReadUInt32();
            transfer_pos_ = 0;
        }

        public bool transfer(int length) {

            // The chunk is clamped to what remains. For example, with 10000 bytes and 4096 per
            // call, the chunks are 4096, 4096 and 1808, and the third call returns true. Calls
            // after that send zero-length chunks. A negative length makes the buffer write throw.
            var chunk_length = Math.Min(length, firmware_.data.Length - transfer_pos_);

            var request = new MessageBuilder();

            request.type = 0x10000002;

            var wr = request.writer;
            wr.Write(job_);
            wr.Write(Receive);

            // Each chunk carries its offset as a uint and its length as an Int32. transfer_pos_
            // advances only after the reply arrives, so if a call throws, the next call resends
            // the same chunk.
            wr.Write((uint)transfer_pos_);
            wr.Write(chunk_length);
            wr.Write(firmware_.data, transfer_pos_, chunk_length);
            wr.Flush();

            communicate(channel_, request, 0x10010002);

            transfer_pos_ += chunk_length;

            return transfer_pos_ >= firmware_.data.Length;
        }

        public int transferred {

            get {
                return transfer_pos_;
            }
        }

        public int total_length {

            get {
                return firmware_.data.Length;
            }
        }

        public bool transfer_complete {

            get {
                return transfer_pos_ >= firmware_.data.Length;
            }
        }

        public uint job_id {

            get {
                return job_;
            }
        }

        public void start() {

            // start refuses to run until transfer has reached the end of the image.
            if (transfer_pos_ < firmware_.data.Length) {
                throw new InvalidOperationException("Firmware data have not been completely transferred.");
            }

            var request = new MessageBuilder();

            request.type = 0x10000002;

            var wr = request.writer;
            wr.Write(job_);
            wr.Write(StartWrite);
            wr.Flush();

            communicate(channel_, request, 0x10010002);
        }

        public bool check_status(out int progress) {

            var request = new MessageBuilder();

            request.type = 0x10000002;

            var wr = request.writer;
            wr.Write(job_);
            wr.Write(CheckStatus);
            wr.Flush();

            var response = communicate(channel_, request, 0x10010002);
            var rd = response.reader;

            // The reply holds a completion byte, an Int32 result code and an Int32 progress value.
            // A result other than Ok raises DeviceException with that code.
            var complete_flag = rd.ReadByte();
            var result = rd.ReadInt32();
            progress = rd.ReadInt32();
            if (result != DeviceException.Ok) {
                throw new DeviceException(result);
            }

            return complete_flag != 0;
        }
    }
}

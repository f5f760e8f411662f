/*
 * Starts a device-side job and then polls it by the job id that the device returns. start must run
 * before check_status, because job_ is only set by start. Both calls go through one
 * SynchronousTransaction, so each blocks until the expected reply arrives or the timeout passes.
 */
using Selnenia.Device.Connection;

namespace Selnenia.Device.Util {
    public class DataEraser {

        private const uint CheckStatus = 1;

        private SecureTransport channel_;
        private uint job_;
        private SynchronousTransaction sync_ = new SynchronousTransaction();

        public DataEraser(SecureTransport channel) {

            channel_ = channel;
        }

        public void start() {

            var request = new MessageBuilder();

            request.type = 0x20000001u;

            var response = sync_.communicate(channel_, request, 0x20010001u);
            var rd = response.reader;

            job_ = rd.ReadUInt32();
        }

        public uint job_id {

            get {

                return job_;
            }
        }

        public bool check_status() {

            var request = new MessageBuilder();

            request.type = 0x10000002;

            var wr = request.writer;
            wr.Write(job_);
            // The request body is the job id followed by subcommand 1.
            wr.Write(CheckStatus);
            wr.Flush();

            var response = sync_.communicate(channel_, request, 0x10010002);
            var rd = response.reader;

            // The reply holds a completion byte, an Int32 result code and one more Int32. That
            // last value is read only to consume it. A result code other than Ok raises
            // DeviceException with that code.
            var complete_flag = rd.ReadByte();
            var result = rd.ReadInt32();
            rd.ReadInt32();
            if (result != DeviceException.Ok) {
                throw new DeviceException(result);
            }

            return complete_flag != 0;
        }
    }
}

/*
 * Wraps device commands as blocking request/reply calls. Each method builds a MessageBuilder with
 * a command type, may write arguments, and passes it to the inherited communicate along with the
 * reply type it expects. communicate throws on any other reply type, so each method parses only
 * replies of the expected kind. Times travel as unsigned millisecond counts since 1970-01-01.
 * Strings and byte blocks are read through SerializeUtil. The channel is passed on each call, but
 * all calls on one instance share its timeout.
 */
using System;
using System.Collections.Generic;
using Selnenia.Device.Common;
using Selnenia.Device.Connection;

namespace Selnenia.Device.Util {
    public class DeviceUtil : SynchronousTransaction {

        /// <summary>
        /// This DateTime has Unspecified kind. get_time and set_time add to it or subtract from it
        /// directly, so no time zone conversion is applied.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        public void ping(SecureTransport channel) {

            var request = new MessageBuilder();

            request.type = 0x00000000;

            // Nothing is read from the reply. The call succeeds once communicate returns, which
            // means the expected reply type arrived in time.
            communicate(channel, request, 0x00000001);
        }

        public VersionInfo get_version(SecureTransport channel) {

            var request = new MessageBuilder();

            request.type = 0x10000005;

            var response = communicate(channel, request, 0x10010005);
            var rd = response.reader;

            return new VersionInfo {
                model          = SerializeUtil.sm_read_utf8(rd),
                version_number = rd.ReadUInt32()
            };
        }

        public void stop_job(SecureTransport channel, uint id) {

            var request = new MessageBuilder();

            request.type = 0x10000000;

            var wr = request.writer;
            // The job id is the only argument. As with ping, success is simply the expected reply
            // arriving.
            wr.Write(id);

            communicate(channel, request, 0x10010000);
        }

        public Job[] query_jobs(SecureTransport channel) {

            var request = new MessageBuilder();

            request.type = 0x10000001;

            var response = communicate(channel, request, 0x10010001);
            var rd = response.reader;

            var count = rd.ReadInt32();
            // A negative count is treated as a malformed reply and raised as a communication
            // error. A count of zero yields an empty array.
            if (count < 0) {
                throw new DeviceException(DeviceException.CommunicationError);
            }

            var list  = new List<Job>();
            for (int i = 0; i < count; i++) {
                var id = rd.ReadUInt32();
                var nm = SerializeUtil.sm_read_utf8(rd);
                list.Add(new Job(id, nm));
            }

            return list.ToArray();
        }

        public DateTime get_time(SecureTransport channel) {

            var request = new MessageBuilder();

            request.type = 0x10000003;

            var response = communicate(channel, request, 0x10010003);
            var rd = response.reader;

            // The reply is a 64-bit millisecond count. For example, 86400000 gives Epoch plus one
            // day.
            return Epoch.AddMilliseconds(rd.ReadUInt64());
        }

        public void set_time(SecureTransport channel, DateTime time) {

            var request = new MessageBuilder();

            request.type = 0x10000004;

            // TotalMilliseconds is a double, and the cast to ulong drops the fraction. For
            // example, 1500.7 ms is sent as 1500.
            var total_ms = (time - Epoch).TotalMilliseconds;

            request.writer.Write((ulong)total_ms);

            communicate(channel, request, 0x10010004);
        }

        public void clear_data(SecureTransport channel) {

            var request = new MessageBuilder();

            request.type = 0x20000003;

            communicate(channel, request, 0x20010003);
        }

        public void shutdown(SecureTransport channel) {

            var request = new MessageBuilder();

            request.type = 0x20000004;

            communicate(channel, request, 0x20010004);
        }

        public void restart(SecureTransport channel) {

            var request = new MessageBuilder();

            request.type = 0x20000005;

            communicate(channel, request, 0x20010005);
        }

        public void read_raw_flash(SecureTransport channel, int block, int page, out byte[] data, out byte[] spare) {

            var request = new MessageBuilder();

            request.type = 0x20000006;

            var w = request.writer;
            w.Write(block);
            w.Write(page);

            var response = communicate(channel, request, 0x20010006);

            // data and spare come from the same reader in this order, so the order must match the
            // reply layout.
            data  = SerializeUtil.sm_read_binary(response.reader);
            spare = SerializeUtil.sm_read_binary(response.reader);
        }

        public string get_serial_number(SecureTransport channel) {

            var request = new MessageBuilder();

            request.type = 0x20000007;

            var response = communicate(channel, request, 0x20010007);

            // The serial number is decoded as UTF-16, while get_version and query_jobs read UTF-8
            // strings.
            return SerializeUtil.sm_read_utf16(response.reader);
        }
    }
}

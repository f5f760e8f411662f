// A stand-in for the networked unit, which these machines lack: not the unit's own software.
// It serves the library's own protocol on 127.0.0.1 and keeps a little state (clock, flash, jobs)
// so that every request type sent by src/Util gets a real answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Selnenia.Device.Common;
using Selnenia.Device.Connection;
using Selnenia.Device.Util;

namespace UnitStandIn {

    public class Unit : IDisposable {

        public const string DeviceType = "SelneniaUnit";
        public const string Model = "UnitStandIn";
        public const uint VersionNumber = 0x01020003;
        public const string SerialNumber = "SN-000123";

        public const int Blocks = 4;
        public const int Pages = 4;
        public const int PageSize = 512;
        public const int SpareSize = 16;

        // The stand-in's own result codes, sent in an error reply.
        public const uint ErrorReply = 0xFFFFFFFFu;
        public const int UnknownRequest = 1;
        public const int UnknownJob = 2;
        public const int BadRequest = 3;

        private const int UdpPort = 0x5025;
        private const uint DiscoverMagic1 = 0xBB83128E;
        private const uint DiscoverMagic2 = 0xBB274443;

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        private class Job {
            public string name;
            public int polls;
            public byte[] image;
            public int received;
            public bool started;
            public int progress;
        }

        private int port_;
        private byte[] key_;
        private Logons logons_;
        private TcpListener listener_;
        private Socket udp_;
        private object monitor_ = new object();
        private List<SecureTransport> transports_ = new List<SecureTransport>();

        private long clock_offset_ms_;
        private byte[][] flash_ = new byte[Blocks * Pages][];
        private byte[][] spare_ = new byte[Blocks * Pages][];
        private Dictionary<uint, Job> jobs_ = new Dictionary<uint, Job>();
        private uint next_job_ = 1;

        public Unit(int port, string key, Logons logons) {

            port_ = port;
            logons_ = logons;
            if (key != null && !EncryptionKeyUtil.parse_encryption_key(key, out key_)) {
                throw new ArgumentException("The key is not in EncryptionKeyUtil's text form.", "key");
            }

            // Every byte of a page holds its own number until the flash is erased.
            for (int i = 0; i < flash_.Length; i++) {
                flash_[i] = new byte[PageSize];
                spare_[i] = new byte[SpareSize];
                for (int j = 0; j < PageSize; j++) {
                    flash_[i][j] = (byte)i;
                }
            }
        }

        public void start() {

            listener_ = new TcpListener(IPAddress.Loopback, port_);
            listener_.Start();
            udp_ = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp_.Bind(new IPEndPoint(IPAddress.Loopback, UdpPort));

            new Thread(accept_loop) { IsBackground = true }.Start();
            new Thread(discovery_loop) { IsBackground = true }.Start();
        }

        public void Dispose() {

            listener_.Stop();
            udp_.Close();
            SecureTransport[] open;
            lock (monitor_) {
                open = transports_.ToArray();
            }
            foreach (var transport in open) {
                transport.Dispose();
            }
        }

        private void accept_loop() {

            try {
                while (true) {
                    var socket = listener_.AcceptSocket();
                    new Thread(() => serve(socket)) { IsBackground = true }.Start();
                }
            } catch (SocketException) {
            } catch (ObjectDisposedException) {
            }
        }

        private void serve(Socket socket) {

            var transport = new SecureTransport(socket, key_);
            transport.cipher_list = SecureTransport.CipherList_All;
            transport.logon_provider = logons_;
            transport.on_disconnect += t => {
                lock (monitor_) {
                    transports_.Remove(t);
                }
                t.Dispose();
            };
            lock (monitor_) {
                transports_.Add(transport);
            }

            try {
                transport.negotiate_server(10000);
            } catch (Exception) {
                transport.Dispose();
                return;
            }

            transport.start();
            transport.begin_accept_transaction(on_request);
        }

        private void on_request(SecureTransport transport, SecureTransaction transaction, MessageParser request) {

            // The transport calls with no transaction once it has disconnected.
            if (transaction == null) {
                return;
            }

            MessageBuilder reply;
            try {
                reply = answer(request);
            } catch (Refusal refusal) {
                reply = error(refusal.code);
            } catch (IOException) {
                reply = error(BadRequest);
            }

            try {
                transaction.send(reply);
                transaction.Dispose();
                transport.begin_accept_transaction(on_request);
            } catch (Exception) {
                transport.Dispose();
            }
        }

        private class Refusal : Exception {

            public int code;

            public Refusal(int code) {
                this.code = code;
            }
        }

        private static MessageBuilder error(int code) {

            var reply = new MessageBuilder();
            reply.type = ErrorReply;
            reply.writer.Write(code);
            return reply;
        }

        private MessageBuilder answer(MessageParser request) {

            var rd = request.reader;
            var reply = new MessageBuilder();
            var wr = reply.writer;
            // Every reply type is the request type with bit 16 set, but for ping's.
            reply.type = request.type | 0x00010000u;

            lock (monitor_) {
                switch (request.type) {
                    case 0x00000000: // ping
                        reply.type = 0x00000001;
                        break;
                    case 0x10000005: // get_version
                        SerializeUtil.sm_write_utf8(wr, Model);
                        wr.Write(VersionNumber);
                        break;
                    case 0x10000000: // stop_job
                        if (!jobs_.Remove(rd.ReadUInt32())) {
                            throw new Refusal(UnknownJob);
                        }
                        break;
                    case 0x10000001: // query_jobs
                        wr.Write(jobs_.Count);
                        foreach (var pair in jobs_) {
                            wr.Write(pair.Key);
                            SerializeUtil.sm_write_utf8(wr, pair.Value.name);
                        }
                        break;
                    case 0x10000003: // get_time
                        wr.Write((ulong)(now_ms() + clock_offset_ms_));
                        break;
                    case 0x10000004: // set_time
                        clock_offset_ms_ = (long)rd.ReadUInt64() - now_ms();
                        break;
                    case 0x20000003: // clear_data
                        erase_flash();
                        break;
                    case 0x20000004: // shutdown
                    case 0x20000005: // restart
                        break;
                    case 0x20000006: // read_raw_flash
                        var block = rd.ReadInt32();
                        var page = rd.ReadInt32();
                        if (block < 0 || block >= Blocks || page < 0 || page >= Pages) {
                            throw new Refusal(BadRequest);
                        }
                        SerializeUtil.sm_write_binary(wr, flash_[block * Pages + page]);
                        SerializeUtil.sm_write_binary(wr, spare_[block * Pages + page]);
                        break;
                    case 0x20000007: // get_serial_number
                        SerializeUtil.sm_write_binary(wr, Encoding.Unicode.GetBytes(SerialNumber));
                        break;
                    case 0x20000001: // create an erase job
                        wr.Write(add_job(new Job { name = "erase" }));
                        break;
                    case 0x20000002: // create a firmware job for an image of the given size
                        wr.Write(add_job(new Job { name = "firmware", image = new byte[rd.ReadUInt32()] }));
                        break;
                    case 0x10000002: // an operation on a job
                        Job job;
                        if (!jobs_.TryGetValue(rd.ReadUInt32(), out job)) {
                            throw new Refusal(UnknownJob);
                        }
                        operate(job, rd.ReadUInt32(), rd, wr);
                        break;
                    default:
                        throw new Refusal(UnknownRequest);
                }
            }

            return reply;
        }

        private uint add_job(Job job) {

            var id = next_job_++;
            jobs_.Add(id, job);
            return id;
        }

        private void operate(Job job, uint op, BinaryReader rd, BinaryWriter wr) {

            if (job.image == null) {
                // The erase job knows only op 1, check status; it completes on the third poll.
                if (op != 1) {
                    throw new Refusal(BadRequest);
                }
                job.polls++;
                if (job.polls == 3) {
                    erase_flash();
                }
                write_status(wr, job.polls >= 3, Math.Min(100, job.polls * 100 / 3));
                return;
            }

            switch (op) {
                case 1: // receive a chunk at its offset; chunks must come in order
                    var offset = rd.ReadUInt32();
                    var length = rd.ReadInt32();
                    if (job.started || offset != job.received || length < 0 || length > job.image.Length - job.received) {
                        throw new Refusal(BadRequest);
                    }
                    var data = rd.ReadBytes(length);
                    if (data.Length != length) {
                        throw new Refusal(BadRequest);
                    }
                    data.CopyTo(job.image, job.received);
                    job.received += length;
                    break;
                case 2: // start the write once all the data came
                    if (job.started || job.received != job.image.Length) {
                        throw new Refusal(BadRequest);
                    }
                    job.started = true;
                    break;
                case 3: // status; the write progresses by a quarter on each poll
                    if (job.started) {
                        job.progress = Math.Min(100, job.progress + 25);
                    }
                    write_status(wr, job.progress == 100, job.progress);
                    break;
                default:
                    throw new Refusal(BadRequest);
            }
        }

        private static void write_status(BinaryWriter wr, bool complete, int progress) {

            wr.Write((byte)(complete ? 1 : 0));
            wr.Write(DeviceException.Ok);
            wr.Write(progress);
        }

        private void erase_flash() {

            for (int i = 0; i < flash_.Length; i++) {
                for (int j = 0; j < PageSize; j++) {
                    flash_[i][j] = 0xFF;
                }
                for (int j = 0; j < SpareSize; j++) {
                    spare_[i][j] = 0xFF;
                }
            }
        }

        private static long now_ms() {

            return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
        }

        /// <summary>
        /// Answers a discovery packet for this device type with an advertise packet in the same
        /// layout: two magic numbers, the packet type, then the zero-terminated UTF-8 type name.
        /// </summary>
        private void discovery_loop() {

            var buffer = new byte[0x100];
            var advertise = new MemoryStream();
            var wr = new BinaryWriter(advertise);
            wr.Write(DiscoverMagic1);
            wr.Write(DiscoverMagic2);
            wr.Write(1u);
            wr.Write(Encoding.UTF8.GetBytes(DeviceType + "\0"));

            try {
                while (true) {
                    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    var len = udp_.ReceiveFrom(buffer, ref sender);
                    var rd = new BinaryReader(new MemoryStream(buffer, 0, len));
                    if (len >= 12 && rd.ReadUInt32() == DiscoverMagic1 && rd.ReadUInt32() == DiscoverMagic2 && rd.ReadUInt32() == 0 &&
                        Encoding.UTF8.GetString(buffer, 12, len - 12).TrimEnd('\0') == DeviceType) {
                        udp_.SendTo(advertise.ToArray(), sender);
                    }
                }
            } catch (SocketException) {
            } catch (ObjectDisposedException) {
            }
        }
    }
}

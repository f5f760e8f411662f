/*
 * Finds a unit by UDP discovery, opens an encrypted session to it, prints its model, version,
 * serial number, clock and jobs, and can also write a firmware image to it. The arguments are
 * parsed first, and discovery must report an address before the transport exists, because the
 * network port is built from that address. The transport is configured with either a logon or a
 * shared key, then negotiated and started, and only then are DeviceUtil or FirmwareWriter requests
 * sent. Writing firmware has two phases: the image is sent in chunks until the transfer completes,
 * then the write is started and its status polled. The exit code is 0 on success, 1 when no unit
 * answers and 2 for bad arguments or a bad key.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Selnenia.Device.Connection;
using Selnenia.Device.Port;
using Selnenia.Device.Util;

namespace DeviceExample {

    /// <summary>
    /// DeviceExample.exe ADDRESS (--key KEY | --login name:credential) [--firmware FILE]
    /// Finds a unit by sending discovery packets to ADDRESS, connects, and prints what it answers.
    /// </summary>
    public static class Program {

        private const string DeviceType = "SelneniaUnit";

        public static int Main(string[] args) {

            string key = null, login = null, firmware = null;
            // Options start at index 1 because args[0] is the address, and they are read as option
            // and value pairs. An unknown option, or a last option with no value, is skipped, and
            // a repeated option keeps its last value.
            for (int i = 1; i + 1 < args.Length; i += 2) {
                switch (args[i]) {
                    case "--key":      key = args[i + 1]; break;
                    case "--login":    login = args[i + 1]; break;
                    case "--firmware": firmware = args[i + 1]; break;
                }
            }
            // Exactly one of --key and --login must be given. The comparison is true when both are
            // null or both are set: "--key K --login a:b" gives false == false, which prints the
            // usage.
            if (args.Length == 0 || (key == null) == (login == null)) {
                Console.Error.WriteLine("usage: DeviceExample ADDRESS (--key KEY | --login name:credential) [--firmware FILE]");
                return 2;
            }

            IPAddress address = null;
            // The event is set from the finder's on_find callback, so the first unit found
            // releases the wait. WaitOne gives up after 10 seconds, and the finder is disposed
            // once the using block ends.
            var found = new ManualResetEvent(false);
            using (var finder = new UdpDeviceFinder(DeviceType, IPAddress.Parse(args[0]))) {
                finder.on_find += a => { address = a; found.Set(); };
                finder.start();
                if (!found.WaitOne(10000)) {
                    Console.Error.WriteLine("No {0} answered at {1}.", DeviceType, args[0]);
                    return 1;
                }
            }
            Console.WriteLine("Found a unit at {0}", address);

            using (var transport = new SecureTransport(new NetworkCommunicationPort(address.ToString()))) {
                if (login != null) {
                    // The name is everything before the first colon and the credential everything
                    // after it. "admin:se:cret" gives the name "admin" and the credential
                    // "se:cret".
                    var colon = login.IndexOf(':');
                    transport.logon_name = login.Substring(0, colon);
                    transport.logon_credential = login.Substring(colon + 1);
                } else {
                    byte[] crypto_key;
                    if (!EncryptionKeyUtil.parse_encryption_key(key, out crypto_key)) {
                        Console.Error.WriteLine("The key is not in the form 0000000001-0000000002-0000000003-0000000004.");
                        return 2;
                    }
                    // AES with CRC-64, the suite that uses a shared key.
                    transport.crypto_key = crypto_key;
                    transport.cipher_list = new uint[] { 0x00000001 };
                }
                transport.negotiate_client();
                transport.start();

                var util = new DeviceUtil();
                util.ping(transport);
                var version = util.get_version(transport);
                Console.WriteLine("Model:   {0}, version {1}", version.model, version.version_string);
                Console.WriteLine("Serial:  {0}", util.get_serial_number(transport));
                Console.WriteLine("Time:    {0}", util.get_time(transport));
                foreach (var job in util.query_jobs(transport)) {
                    Console.WriteLine("Job:     {0} {1}", job.id, job.name);
                }

                if (firmware != null) {
                    Firmware image;
                    using (var stream = File.OpenRead(firmware)) {
                        image = Firmware.from_stream(stream);
                    }
                    var writer = new FirmwareWriter(transport, image);
                    // transfer returns false while bytes are left to send, so a progress line
                    // follows each chunk that is not the last. start must wait until transfer
                    // returns true, because the tests show it throws InvalidOperationException
                    // before the whole image is sent.
                    while (!writer.transfer(transport.port.RecommendedMtu)) {
                        Console.WriteLine("Sent     {0} of {1} bytes", writer.transferred, writer.total_length);
                    }
                    writer.start();
                    int progress;
                    // check_status returns true on completion and fills in progress on every call,
                    // so the final percentage is still there for the line after the loop.
                    while (!writer.check_status(out progress)) {
                        Console.WriteLine("Writing  {0}%", progress);
                        Thread.Sleep(200);
                    }
                    Console.WriteLine("Firmware written ({0}%)", progress);
                }
            }
            return 0;
        }
    }
}

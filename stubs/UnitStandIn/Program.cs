// A stand-in for the networked unit, which these machines lack: not the unit's own software.
using System;
using System.Threading;
using Selnenia.Device.Port;

namespace UnitStandIn {

    /// <summary>
    /// UnitStandIn.exe [--port N] [--key 0000000001-0000000002-0000000003-0000000004]
    ///                 [--login name:credential]...
    /// Serves on 127.0.0.1 until the process is stopped.
    /// </summary>
    public static class Program {

        public static int Main(string[] args) {

            var port = NetworkCommunicationPort.PortNumber;
            string key = null;
            var logons = new Logons();

            for (int i = 0; i + 1 < args.Length; i += 2) {
                switch (args[i]) {
                    case "--port":  port = int.Parse(args[i + 1]); break;
                    case "--key":   key = args[i + 1]; break;
                    case "--login": logons.add(args[i + 1]); break;
                    default:
                        Console.Error.WriteLine("Unknown option {0}", args[i]);
                        return 2;
                }
            }

            var unit = new Unit(port, key, logons);
            unit.start();
            Console.WriteLine("Unit stand-in ({0}) listening on 127.0.0.1:{1}", Unit.DeviceType, port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

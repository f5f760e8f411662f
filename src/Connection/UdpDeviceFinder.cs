/*
 * Finds devices of one type over UDP. A timer sends a discover datagram to UdpPort every
 * DetectInterval ms, broadcast by default. A receive loop accepts advertise replies that carry the
 * same magic pair and device type string. A dictionary guarded by monitor_ maps each replying
 * address to the tick count of its latest reply. A new address raises on_find, and the timer's
 * sweep raises on_expire for entries older than Expiry ms. The constructor builds the packet and
 * binds the socket, start launches the timer and the receive loop, and Dispose stops both.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;

namespace Selnenia.Device.Connection
{
    public class UdpDeviceFinder : IDisposable
    {
        public delegate void OnFindHandler   (IPAddress address);
        public delegate void OnExpireHandler (IPAddress address);

        public event OnFindHandler   on_find;
        public event OnExpireHandler on_expire;

        private const Int32 UdpPort              = 0x5025;
        private const Int32 MaxPacketSize        = 0x100;

        private const UInt32 DiscoverMagic1      = 0xBB83128E;
        private const UInt32 DiscoverMagic2      = 0xBB274443;

        private const UInt32 Type_Discover       = 0;
        private const UInt32 Type_Advertise      = 1;

        private const Int32 DetectInterval       = 2000;
        private const Int32 Expiry               = 10000;

        private String      device_type_;
        private IPAddress   discover_address_;
        private Socket      socket_;
        private Timer       timer_;
        private Byte[]      discover_packet_;
        private EndPoint    remote_endpoint_;
        /// <summary>
        /// Every receive reuses this buffer; only one BeginReceiveFrom is pending at a time,
        /// because the next one is issued from on_receive after parsing.
        /// </summary>
        private Byte[]      receive_buffer_ = new Byte[MaxPacketSize];

        private Object                      monitor_ = new Object();
        private Dictionary<IPAddress,Int32> found_devices_ = new Dictionary<IPAddress,Int32>();

        public UdpDeviceFinder(String device_type) : this(device_type, IPAddress.Broadcast) { }

        /// <summary>
        /// Sends the discovery packets to discover_address instead of the broadcast address.
        /// </summary>
        public UdpDeviceFinder(String device_type, IPAddress discover_address)
        {
            device_type_ = device_type;
            discover_address_ = discover_address;

            using (var memory = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memory))
                {
                    // The packet is two UInt32 magic values, the UInt32 type 0 (all little-endian
                    // from BinaryWriter), the UTF-8 type bytes and a zero terminator; for the type
                    // "ab" that is 12 + 2 + 1 = 15 bytes.
                    writer.Write(DiscoverMagic1);
                    writer.Write(DiscoverMagic2);
                    writer.Write(Type_Discover);

                    var strtype = Encoding.UTF8.GetBytes(device_type_);
                    // Writing raw bytes avoids the length prefix that BinaryWriter.Write(string)
                    // would add.
                    writer.Write(strtype, 0, strtype.Length);
                    writer.Write((Byte)0);

                    writer.Flush();

                    discover_packet_ = memory.ToArray();
                }
            }

            socket_ = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket_.EnableBroadcast = true;
            // Port 0 lets the OS choose a local port, and replies to the probes arrive there.
            socket_.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        public void start()
        {
            timer_ = new Timer(on_timer);
            // Due time 0 sends the first probe at once. Timer callbacks run on pool threads
            // alongside on_receive, hence the lock.
            timer_.Change(0, DetectInterval);

            begin_receive();
        }

        public void Dispose()
        {
            if (timer_ != null) timer_.Dispose();

            if (socket_ != null)
            {
                try
                {
                    socket_.Close();
                    socket_ = null;
                }
                catch(Exception)
                {
                    socket_ = null;
                }
            }
        }

        private void on_timer(Object state)
        {
            // The outer catch also swallows a throwing on_expire handler; expired entries not yet
            // removed are handled on the next tick.
            try
            {
                // A failed send still lets the expiry sweep below run.
                try { socket_.SendTo(discover_packet_, new IPEndPoint(discover_address_, UdpPort)); }
                catch (SocketException) { }

                lock (monitor_)
                {
                    // Keys are collected first because removing from a Dictionary while
                    // enumerating it throws.
                    var remove_list = new List<IPAddress>();
                    foreach (var kvp in found_devices_)
                    {
                        // Unchecked int subtraction survives TickCount wraparound: last =
                        // int.MaxValue - 1000 and now = int.MinValue + 1000 give 2001.
                        if ((Environment.TickCount - kvp.Value) > Expiry)
                            remove_list.Add(kvp.Key);
                    }

                    var on_expire = this.on_expire;
                    foreach (var address in remove_list)
                    {
                        found_devices_.Remove(address);
                        if (on_expire != null) on_expire(address);
                    }
                }
            }
            catch { }
        }

        private void begin_receive()
        {
            // The endpoint is reset for each receive; EndReceiveFrom fills it with the sender that
            // parse_packet records.
            remote_endpoint_ = new IPEndPoint(IPAddress.Any, 0);
            socket_.BeginReceiveFrom(receive_buffer_, 0, receive_buffer_.Length, SocketFlags.None, ref remote_endpoint_, on_receive, null);
        }

        private void on_receive(IAsyncResult ar)
        {
            try
            {
                // A socket error, such as a datagram larger than the buffer, drops that datagram
                // only. Any other exception, including ObjectDisposedException after Dispose
                // closes the socket, ends the receive loop, because begin_receive is not called again.
                try
                {
                    Int32 len = socket_.EndReceiveFrom(ar, ref remote_endpoint_);
                    parse_packet(len);
                }
                catch (SocketException) { }
                begin_receive();
            }
            catch { }
        }

        private void parse_packet(Int32 len)
        {
            try
            {
                // The stream covers only len bytes, so a short packet raises EndOfStreamException,
                // which the catch below swallows.
                using (var memory = new MemoryStream(receive_buffer_, 0, len, false))
                {
                    using (var reader = new BinaryReader(memory))
                    {
                        if (reader.ReadUInt32() != DiscoverMagic1) return;
                        if (reader.ReadUInt32() != DiscoverMagic2) return;
                        if (reader.ReadUInt32() != Type_Advertise) return;

                        // The type string starts at byte 12 and ends at the first zero byte, or at
                        // len if there is none.
                        Int32 type_offset = (Int32)memory.Position;
                        Int32 type_limit = type_offset;
                        while (type_limit != len && receive_buffer_[type_limit] != 0) type_limit++;

                        if (device_type_ != Encoding.UTF8.GetString(receive_buffer_, type_offset, type_limit - type_offset))
                            return;

                        lock (monitor_)
                        {
                            var address = ((IPEndPoint)remote_endpoint_).Address;
                            Int32 found_time;
                            // A known address only has its timestamp refreshed; on_find fires
                            // once, when an address is first added.
                            if (found_devices_.TryGetValue(address, out found_time))
                            {
                                found_devices_[address] = Environment.TickCount;
                            }
                            else
                            {
                                found_devices_.Add(address, Environment.TickCount);
                                var on_find = this.on_find;
                                if (on_find != null) on_find(address);
                            }
                        }
                    }
                }
            }
            catch { }
        }
    }
}

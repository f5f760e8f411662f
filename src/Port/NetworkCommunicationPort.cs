/*
 * Adapts a TCP socket to ICommunicationPort by passing the asynchronous receive and send calls
 * straight through to it. An instance either wraps a caller's socket or opens an IPv4 connection
 * to PortNumber on a host given by name or address. Close and Dispose both close the socket, but
 * only Dispose clears the reference.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Selnenia.Device.Port
{
    public class NetworkCommunicationPort : ICommunicationPort, IDisposable
    {
        private Socket socket_;

        public static Int32 PortNumber { get { return 5005; } }

        public Socket socket { get { return socket_; } }

        public NetworkCommunicationPort(Socket socket)
        {
            if (socket == null) throw new ArgumentNullException("socket");
            socket_ = socket;
        }

        private static Socket connect(String host)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // On a failed connect the socket is closed before rethrowing, so the constructor only
            // ever gets a connected socket.
            try { socket.Connect(host, PortNumber); }
            catch { socket.Close(); throw; }
            return socket;
        }
        private static Socket connect(IPAddress host)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try { socket.Connect(host, PortNumber); }
            catch { socket.Close(); throw; }
            return socket;
        }
        public NetworkCommunicationPort(String host)    : this(connect(host)) { }
        public NetworkCommunicationPort(IPAddress host) : this(connect(host)) { }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, AsyncCallback callback, object context)
        {
            return socket_.BeginReceive(buffer, offset, count, SocketFlags.None, callback, context);
        }

        /// <summary>
        /// Returns the number of bytes read; on a stream socket, 0 means the peer closed the
        /// connection.
        /// </summary>
        public int EndReceive(IAsyncResult ar)
        {
            return socket_.EndReceive(ar);
        }

        public IAsyncResult BeginSend(byte[] buffer, int offset, int count, AsyncCallback callback, object context)
        {
            return socket_.BeginSend(buffer, offset, count, SocketFlags.None, callback, context);
        }

        public int EndSend(IAsyncResult ar)
        {
            return socket_.EndSend(ar);
        }

        /// <summary>
        /// IPEndPoint.ToString gives the form address:port.
        /// </summary>
        public String RemoteEndPoint { get { return socket_.RemoteEndPoint.ToString(); } }

        public int RecommendedMtu { get { return 32768; } }

        public void Close()
        {
            socket_.Close();
        }

        /// <summary>
        /// Closes the socket and drops the reference.
        /// </summary>
        public void Dispose()
        {
            if (socket_ != null) socket_.Close();
            socket_ = null;
        }
    }
}

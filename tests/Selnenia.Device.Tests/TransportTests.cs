/*
 * Opens a pair of secure transports over loopback TCP and negotiates both ends at once. The tests
 * cover each cipher suite, logon failure, suite mismatch, key mismatch, the peer closing, typed
 * handshakes, timeouts and communication logging. pair builds the two connected ends, negotiate
 * runs both sides and collects their errors, and running starts both ends after a clean
 * negotiation. answer installs a server handler that replies with type plus one and the value
 * doubled, and the tests check these replies through SynchronousTransaction or handshake.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Selnenia.Device.Connection;
using Selnenia.Device.Util;
using UnitStandIn;
using Xunit;

namespace Selnenia.Device.Tests {

    internal static class Waits {

        /// <summary>
        /// Fails the test instead of hanging when the task does not finish within timeout
        /// milliseconds; Result then rethrows any task fault wrapped in AggregateException.
        /// </summary>
        public static T result<T>(Task<T> task, int timeout = 5000) {

            Assert.True(task.Wait(timeout), "timed out");
            return task.Result;
        }
    }

    public class TransportTests {

        /// <summary>
        /// The parse result is ignored, so text that does not parse yields null.
        /// </summary>
        private static byte[] key(string text) {

            byte[] result;
            EncryptionKeyUtil.parse_encryption_key(text, out result);
            return result;
        }

        /// <summary>
        /// A client and a server transport over loopback TCP, offering the same suites, with the
        /// same key and a login that the server accepts.
        /// </summary>
        private static SecureTransport[] pair(params uint[] suites) {

            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            // AcceptSocket returns the connection that Connect already queued, so both ends exist
            // before the listener is stopped.
            var server = new SecureTransport(listener.AcceptSocket(), key("1-2-3-4"));
            listener.Stop();

            var logons = new Logons();
            // The entry takes the form name:credential and matches the client's logon below.
            logons.add("admin:secret");
            server.logon_provider = logons;
            var client = new SecureTransport(socket, key("1-2-3-4")) { logon_name = "admin", logon_credential = "secret" };
            // Both ends share one array, so a test needing different lists assigns a new one to
            // one end.
            client.cipher_list = server.cipher_list = suites;
            return new[] { client, server };
        }

        /// <summary>
        /// Runs both ends of the negotiation and returns their errors; an end that fails is closed,
        /// so that the other one does not wait for it.
        /// </summary>
        private static Exception[] negotiate(SecureTransport client, SecureTransport server) {

            // Record.Exception returns null on success, so each slot is null when that end
            // negotiated cleanly.
            Func<SecureTransport, Action, Exception> run = (transport, negotiation) => {
                var error = Record.Exception(negotiation);
                if (error != null) transport.Dispose();
                return error;
            };
            // The server runs on a pool thread and the client runs here, because each side blocks
            // waiting for the other; the server wait allows twice the negotiation timeout.
            var server_side = Task.Run(() => run(server, () => server.negotiate_server(5000)));
            var client_error = run(client, () => client.negotiate_client(5000));
            return new[] { client_error, Waits.result(server_side, 10000) };
        }

        private static SecureTransport[] running(params uint[] suites) {

            var p = pair(suites);
            // The expected array holds two nulls, so neither end may fail.
            Assert.Equal(new Exception[2], negotiate(p[0], p[1]));
            p[0].start();
            p[1].start();
            return p;
        }

        /// <summary>
        /// Answers every request with its type + 1 and its Int32 doubled.
        /// </summary>
        private static void answer(SecureTransport server) {

            // A null transaction ends the chain without registering again.
            server.begin_accept_transaction((transport, transaction, request) => {
                if (transaction == null) return;
                // The reply type is the request type plus one, so request(5, ...) is answered with
                // type 6.
                var reply = new MessageBuilder { type = request.type + 1 };
                reply.writer.Write(request.reader.ReadInt32() * 2);
                transaction.send(reply);
                transaction.Dispose();
                // Registering again after each reply keeps later requests answered.
                answer(transport);
            });
        }

        private static MessageBuilder request(uint type, int value) {

            var request = new MessageBuilder { type = type };
            request.writer.Write(value);
            return request;
        }

        [Theory]
        [InlineData(0x00000000u)]
        [InlineData(0x00000002u)]
        [InlineData(0x00000001u)]
        [InlineData(0x00010001u)]
        public void each_suite_negotiates_and_carries_requests_and_replies(uint suite) {

            var p = running(suite);
            answer(p[1]);
            // Two exchanges, since the AES suites chain their IVs from one message to the next.
            for (int i = 1; i <= 2; i++) {
                // The request sends 21 and then 42, and the type 6 replies must carry 42 and then
                // 84.
                var reply = new SynchronousTransaction().communicate(p[0], request(5, 21 * i), 6);
                Assert.Equal(42 * i, reply.reader.ReadInt32());
            }
        }

        [Fact]
        public void a_wrong_credential_fails_logon_on_both_ends() {

            var p = pair(0x00010001u);
            p[0].logon_credential = "wrong";
            var errors = negotiate(p[0], p[1]);
            // Both ends report the logon failure, not just the client that sent the wrong
            // credential.
            Assert.IsType<LogonFailureExcepton>(errors[0]);
            Assert.IsType<LogonFailureExcepton>(errors[1]);
        }

        [Fact]
        public void no_suite_in_common_fails_negotiation() {

            var p = pair(0x00000000u);
            // The server now offers only CipherList_SecureOnly, and the test expects it to lack
            // suite 0, the only suite the client offers.
            p[1].cipher_list = SecureTransport.CipherList_SecureOnly;
            var errors = negotiate(p[0], p[1]);
            Assert.IsType<MessageTransportException>(errors[0]);
            Assert.IsType<MessageTransportException>(errors[1]);

            // The AES suite is no suite to use without a key on both ends.
            p = pair(0x00000001u);
            // With both keys cleared, the only offered suite cannot be chosen.
            p[0].crypto_key = p[1].crypto_key = null;
            errors = negotiate(p[0], p[1]);
            Assert.IsType<MessageTransportException>(errors[0]);
            Assert.IsType<MessageTransportException>(errors[1]);
        }

        [Fact]
        public void different_keys_raise_on_error_on_the_receiver_and_disconnect_the_sender() {

            var p = pair(0x00000001u);
            p[1].crypto_key = key("9-2-3-4");
            // Negotiation still succeeds with different keys; the mismatch shows only once a
            // message is sent.
            Assert.Equal(new Exception[2], negotiate(p[0], p[1]));
            var error = new TaskCompletionSource<Exception>();
            // TrySetResult does not throw if the event is raised again after the result is set.
            p[1].on_error += (transport, e) => error.TrySetResult(e);
            var disconnected = new TaskCompletionSource<SecureTransport>();
            p[0].on_disconnect += transport => disconnected.TrySetResult(transport);
            p[1].start();
            p[0].start();
            p[0].create_transaction().send(request(5, 21));
            Assert.NotNull(Waits.result(error.Task));
            // The receiver's error disposes its port, which closes the connection.
            Assert.Same(p[0], Waits.result(disconnected.Task));
        }

        [Fact]
        public void the_peer_closing_raises_on_disconnect_and_a_later_receive_gets_null() {

            var p = running(0u);
            var disconnected = new TaskCompletionSource<SecureTransport>();
            p[0].on_disconnect += transport => disconnected.TrySetResult(transport);
            p[1].Dispose();
            Assert.Same(p[0], Waits.result(disconnected.Task));

            var received = new TaskCompletionSource<MessageParser>();
            // After the disconnect, a new transaction's receive callback is called with a null
            // message.
            p[0].create_transaction().begin_receive((transaction, message) => received.SetResult(message));
            Assert.Null(Waits.result(received.Task));
        }

        [Fact]
        public void handshake_reads_its_reply_and_a_reply_of_another_type_is_a_device_exception() {

            var p = running(0u);
            answer(p[1]);
            var done = new TaskCompletionSource<int>();
            // The callback gets the Int32 parsed from the type 6 reply, 21 doubled to 42.
            p[0].handshake<int>(request(5, 21), 6, (result, error) => done.SetResult(result), reader => reader.ReadInt32());
            Assert.Equal(42, Waits.result(done.Task));

            var failed = new TaskCompletionSource<Exception>();
            // Request type 7 is answered with type 8, not the expected 9; the error's message must
            // match that of a DeviceException built from the reply's value 42.
            p[0].handshake<int>(request(7, 21), 9, (result, error) => failed.SetResult(error), reader => reader.ReadInt32());
            Assert.Equal(new DeviceException(42).Message, Assert.IsType<DeviceException>(Waits.result(failed.Task)).Message);
        }

        [Fact]
        public void a_synchronous_transaction_without_reply_times_out() {

            var p = running(0u);
            // No answer is registered on the server, so the 300 ms wait runs out and communicate
            // throws IOException.
            var sync = new SynchronousTransaction { timeout = 300 };
            Assert.Throws<IOException>(() => sync.communicate(p[0], request(5, 21), 6));
        }

        [Fact]
        public void an_exchange_is_logged_at_the_configured_communication_log_level() {

            var p = running(0u);
            answer(p[1]);
            new SynchronousTransaction().communicate(p[0], request(5, 21), 6);

            // The shipped Selnenia.Device.config, copied beside the assembly, names the directory "logs".
            var text = string.Concat(Directory.GetFiles(Path.GetFullPath("logs")).Select(file => {
                // FileShare.ReadWrite lets the file open while the logger may still hold it open
                // for writing.
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                    return reader.ReadToEnd();
                }
            }));
            // Both directions of the exchange must appear in the log.
            Assert.Contains("Send: ", text);
            Assert.Contains("Recv: ", text);
        }
    }
}

/*
 * Turns the transport's callback-based transaction into a blocking request/reply call. communicate
 * sends the request and registers a receive callback that stores the reply and pulses a monitor.
 * It then waits until that callback runs or timeout milliseconds pass. The reply is then checked:
 * a null reply becomes a communication error, and an unexpected type is turned into an exception
 * by DeviceException.from_message.
 */
using System;
using System.IO;
using System.Threading;
using Selnenia.Device.Connection;

namespace Selnenia.Device.Util {

    public class SynchronousTransaction {

        /// <summary>
        /// All communicate calls on one instance share this monitor. PulseAll wakes every waiter,
        /// and each waiter checks only its own completed flag.
        /// </summary>
        private object monitor_ = new object();
        private int timeout_;

        public int timeout {
            get {
                return timeout_;
            }
            set {
                timeout_ = value;
            }
        }

        public SynchronousTransaction() {

            // The default timeout is 20000 ms, that is, 20 seconds.
            timeout_ = 20000;
        }

        public MessageParser communicate(SecureTransport transport, MessageBuilder request, uint response_type) {

            MessageParser response = null;

            // The using block disposes the transaction on both paths: after a reply and after a
            // timeout.
            using (var transaction = transport.create_transaction()) {

                var completed = false;
                transaction.send(request);
                // completed and response are written under monitor_. So a reply that arrives
                // before the wait starts is still seen by the loop check.
                transaction.begin_receive((t, r) => {
                    lock (monitor_) {
                        completed = true;
                        response = r;
                        Monitor.PulseAll(monitor_);
                    }
                });

                var start = Environment.TickCount;
                lock (monitor_) {

                    while (!completed) {

                        // Remaining time is recomputed on every pass because Wait can return
                        // early. The int subtraction stays correct even when Environment.TickCount
                        // wraps around.
                        var remaining = (start + timeout_) - Environment.TickCount;
                        if (remaining < 0) {
                            break;
                        }

                        Monitor.Wait(monitor_, remaining);
                    }

                    if (!completed) {
                        throw new IOException("Device did not respond in a timely fashion");
                    }
                }
            }

            // Once the wait has finished, the reply is checked.
            if (response == null) {
                throw new DeviceException(DeviceException.CommunicationError);
            }

            if (response.type != response_type) {
                throw DeviceException.from_message(response);
            }

            return response;
        }
    }
}

/*
 * Ties one transaction id to a transport: send stamps each outgoing message with that id before
 * handing it to the transport, begin_receive passes the handler to the transport with this
 * transaction as context, and Dispose marks the object unusable and asks the transport to forget
 * it.
 */
using System;

namespace Selnenia.Device.Connection
{
    public class SecureTransaction : IDisposable
    {
        internal Boolean        disposed_;
        internal SecureTransport     transport_;
        internal UInt32         tid_;
        internal ReceiveHandler receive_handler_;
        internal MessageParser  received_message_;

        internal SecureTransaction()
        {
            disposed_ = false;
        }

        public void send(MessageBuilder message)
        {
            if (disposed_)
                throw new ObjectDisposedException(string.Format("SecureTransaction (id = {0})", tid_));
            message.tid = tid_;
            transport_.send(message);
        }

        public void begin_receive(ReceiveHandler handler)
        {
            if (disposed_)
                throw new ObjectDisposedException(string.Format("SecureTransaction (id = {0})", tid_));
            transport_.begin_receive(this, handler);
        }

        public SecureTransport transport { get { return transport_; } }

        public void Dispose()
        {
            // The flag is set before removal, so later send or begin_receive calls throw even if
            // removal fails; removal errors are swallowed.
            disposed_ = true;
            try
            {
                if (transport_ != null)
                    transport_.remove_transaction(this);
            }
            catch (Exception)
            {
            }
        }
    }
}

/*
 * Declares a callback signature that receives a transport, a transaction and a parsed message.
 */
namespace Selnenia.Device.Connection {

    public delegate void RemoteTransactionHandler(
        SecureTransport transport,
        SecureTransaction transaction,
        MessageParser message);
}

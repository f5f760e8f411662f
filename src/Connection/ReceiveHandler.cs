/*
 * Declares a callback signature that receives a SecureTransaction and its MessageParser.
 */
namespace Selnenia.Device.Connection {

    public delegate void ReceiveHandler(SecureTransaction transaction, MessageParser message);
}

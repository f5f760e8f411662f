/*
 * Declares a callback signature that receives only a SecureTransport.
 */
namespace Selnenia.Device.Connection {

    public delegate void DisconnectionHandler(SecureTransport transport);
}

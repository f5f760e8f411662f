/*
 * Declares a callback signature that receives a SecureTransport and an exception.
 */
using System;

namespace Selnenia.Device.Connection {

    public delegate void ErrorHandler(SecureTransport transport, Exception error);
}

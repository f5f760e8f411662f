/*
 * Declares a generic callback that reads a value from a BinaryReader and returns it.
 */
using System.IO;

namespace Selnenia.Device.Connection {

    public delegate T ResponseHandler<T>(BinaryReader reader);
}

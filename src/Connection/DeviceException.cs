using System;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// A result code other than Ok, as reported by a unit in an error reply or by the library when
    /// an exchange fails.
    /// </summary>
    public class DeviceException : Exception
    {
        public const int Ok = 0;
        public const int CommunicationError = -1;

        public DeviceException(int result)
            : base(string.Format("Device reported result code {0} (0x{0:X8}).", result))
        {
        }

        /// <summary>
        /// An error reply carries the Int32 result code as its body.
        /// </summary>
        public static DeviceException from_message(MessageParser message)
        {
            return new DeviceException(message.reader.ReadInt32());
        }
    }
}

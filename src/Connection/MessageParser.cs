using System;
using System.IO;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// Reads the header that MessageBuilder writes (type, then tid) and keeps one reader over the
    /// body, so that successive reads continue where the previous one stopped.
    /// </summary>
    public class MessageParser
    {
        private UInt32       type_;
        private UInt32       tid_;
        private BinaryReader reader_;

        public MessageParser(byte[] buffer, int offset, int length)
        {
            reader_ = new BinaryReader(new MemoryStream(buffer, offset, length, false));
            type_ = reader_.ReadUInt32();
            tid_ = reader_.ReadUInt32();
        }

        public UInt32 type { get { return type_; } }

        public UInt32 tid { get { return tid_; } }

        public BinaryReader reader { get { return reader_; } }
    }
}

using System;
using System.IO;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// Builds one outgoing message: a header of the UInt32 type and the UInt32 tid, both
    /// little-endian, followed by the body written through writer.
    /// </summary>
    public class MessageBuilder
    {
        private MemoryStream body_ = new MemoryStream();
        private BinaryWriter writer_;

        public MessageBuilder()
        {
            writer_ = new BinaryWriter(body_);
        }

        public UInt32 type { get; set; }

        public UInt32 tid { get; set; }

        public BinaryWriter writer { get { return writer_; } }

        public byte[] get_bytes()
        {
            // Callers do not always flush the writer, so it is flushed here.
            writer_.Flush();

            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(type);
            w.Write(tid);
            body_.WriteTo(ms);
            return ms.ToArray();
        }
    }
}

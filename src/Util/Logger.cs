/*
 * Writes leveled log lines and hex dumps of traffic to text files named by timestamp, all in one
 * directory. A single lock serializes writers. Settings are read once in the static constructor.
 * write and log_communication filter by level before taking the lock. internalWrite opens a new
 * file on first use, and again after the current file reaches 10 MiB. Every line is flushed at
 * once.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Selnenia.Device.Util {

    /// <summary>
    /// File logger configured once from Selnenia.Device.config next to the assembly. With no
    /// config, the level stays None and nothing is logged.
    /// </summary>
    public class Logger {

        private static object lock_        = new object();
        private static LogLevel logLevel_  = LogLevel.None;
        private static string logDir_      = null;
        private static FileStream logFile_ = null;
        private static TextWriter logWriter_ = null;

        static Logger() {

            var config_path = Path.Combine(
                Path.GetDirectoryName(typeof(Logger).Assembly.Location),
                "Selnenia.Device.config");

            if (File.Exists(config_path)) {
                using (var rd = new FileStream(config_path, FileMode.Open, FileAccess.Read)) {
                    var config = XDocument.Load(rd);
                    // Only the first logging element is used. Inside it, a missing directory or
                    // level element makes First throw, and a non-numeric level makes int.Parse
                    // throw. Either failure breaks the type initializer for all later use of
                    // Logger.
                    var logging = (from elem in config.Root.Elements(XName.Get("logging"))
                                   select elem).FirstOrDefault();
                    if (logging != null) {
                        logDir_ = Path.GetFullPath((from elem in logging.Elements(XName.Get("directory"))
                                           select elem.Value).First());
                        logLevel_ = (LogLevel)int.Parse((from elem in logging.Elements(XName.Get("level"))
                                              select elem.Value).First());
                    }
                }
            }

            if (logDir_ != null) {
                Directory.CreateDirectory(logDir_);
            }
        }

        public static bool should_log(LogLevel level) {

            // Levels compare by their underlying value, so a higher configured level lets more
            // messages through.
            return level <= logLevel_;
        }

        public static void write(LogLevel level, string format, params object[] args) {

            // The level check runs before string.Format, so suppressed messages are never
            // formatted.
            if (level > logLevel_) {
                return;
            }

            lock (lock_) {
                internalWrite(level, string.Format(format, args));
            }
        }

        public static void log_communication(bool is_send, byte[] data, int start, int length) {

            if (!should_log(LogLevel.CommunicationLog)) {
                return;
            }

            lock (lock_) {
                var sb = new StringBuilder();

                sb.Append(is_send ? "Send: " : "Recv: ");

                // A zero-length buffer is logged as the prefix followed by (empty).
                if (length == 0) {
                    sb.Append(" (empty)");
                    internalWrite(LogLevel.CommunicationLog, sb.ToString());
                    return;
                }

                var display = false;
                // Bytes are logged 16 per line, and continuation lines are indented six spaces to
                // sit under the Send:/Recv: prefix. For example, 20 bytes give a line of 16 and a
                // line of 4. Exactly 16 bytes give one line, because display is cleared after each
                // full line.
                for (int i = 0; i < length; i++) {
                    sb.AppendFormat("{0:X2} ", data[start + i]);
                    display = true;
                    if (i % 16 == 15) {
                        internalWrite(LogLevel.CommunicationLog, sb.ToString());
                        display = false;
                        sb = new StringBuilder();
                        sb.Append("      ");
                    }
                }

                if (display) {
                    internalWrite(LogLevel.CommunicationLog, sb.ToString());
                }
            }
        }

        private static void internalWrite(LogLevel level, string message) {

            // maximum file size
            if (logFile_ != null && logFile_.Position >= 10 * 1024 * 1024) {

                // Errors while closing the full file are ignored, so logging continues in a new
                // file.
                try {
                    logWriter_?.Flush();
                } catch {
                }

                try {
                    logWriter_?.Dispose();
                    logFile_?.Dispose();
                } catch {
                }

                logWriter_ = null;
                logFile_ = null;
            }

            if (logFile_ == null) {

                var now = DateTime.Now;
                string path;

                // The counter is the last field of the name. Files opened in the same second get
                // 000, 001 and so on, until a free name is found.
                var i = 0;
                do {
                    path = string.Format("{0:0000}_{1:00}_{2:00}_{3:00}_{4:00}_{5:00}_{6:000}.txt",
                        now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, i++);
                }
                while (File.Exists(Path.Combine(logDir_, path)));

                // FileShare.Read lets other processes read the log while it is open.
                logFile_ = new FileStream(Path.Combine(logDir_, path), FileMode.Create, FileAccess.Write, FileShare.Read);
            }

            if (logWriter_ == null) {
                logWriter_ = new StreamWriter(logFile_);
            }

            // Columns are timestamp, managed thread id, level and message. Flushing after each
            // line keeps the file current on disk.
            logWriter_.WriteLine("{0,10}  {1,6}  {2,8}  {3}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, message);
            logWriter_.Flush();
        }
    }
}
